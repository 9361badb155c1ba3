/*
 * Keeps application settings from an XML file in a static in-memory list and writes changes back
 * to that file. Init must run first: it rebuilds the list and the category names from the file's
 * groups, and the typed getters read only that list. Save, Append and SetValue each reload the
 * file from disk, edit matching elements in place and save it, so the rest of the file's content
 * is kept.
 */
using System.Xml.Linq;

namespace FreeFront.Services;
/// <summary>
/// Класс для работы с классами настройки приложения
/// </summary>
public class SettingsService
{
    /// <summary>
    /// Путь к файлу с настройками
    /// </summary>
    private static string FILESETTIGS = Path.Combine("AppData", "settings.xml");
    /// <summary>
    /// Expected layout: a settings root holding settingGroup elements, each holding setting
    /// elements.
    /// </summary>
    private static string ROOTSETTINGS = "settings";
    private static string SETTINGSGROUP = "settingGroup";
    private static string SINGLESETTING = "setting";

    /// <summary>
    /// Init replaces the list instance rather than clearing it, so a reference taken earlier keeps
    /// the old contents.
    /// </summary>
    public static List<Models.Setting> Settings = new List<Models.Setting>();
    public static List<string> SettingCategories = new List<string>();
    public static string GetContentPath = String.Empty;
    public static string GetWwwRootPath = String.Empty;
    public static string ConnectionString = $"Filename={Path.Combine("AppData", "database_general.db")}";
    #region Методы
    /// <summary>
    /// Инициализация при старте приложения
    /// </summary>
    public static void Init()
    {
        AppendNewVersion();
        Settings = new List<Models.Setting>();    //Обновляем настройки
        SettingCategories = new List<string>();
        // Throws if the file is missing or is not well-formed XML; the path is relative to the
        // working directory.
        XDocument xdoc = XDocument.Load(FILESETTIGS);
        XElement? element = xdoc.Element(ROOTSETTINGS);
        if (element != null)
        {
            foreach (XElement group in element.Elements(SETTINGSGROUP))
            {
                // Settings of a group with no name attribute still load, with an empty Category,
                // but no category name is recorded.
                XAttribute? attribute = group.Attribute("name");
                if (attribute != null)
                {
                    SettingCategories.Add(attribute.Value);     //Добавим категорию для дальнешей сортировки настроек
                }
                foreach (XElement set in group.Elements(SINGLESETTING))
                {
                    // Missing attributes become empty strings and a missing itspublic gives false,
                    // but any itspublic text other than true or false makes Convert.ToBoolean
                    // throw and stops the load part-way.
                    Models.Setting newSetting = new Models.Setting()
                    {
                        Category = attribute?.Value ?? String.Empty,
                        Description = set.Attribute("description")?.Value ?? String.Empty,
                        Key = set.Attribute("key")?.Value ?? String.Empty,
                        Name = set.Attribute("name")?.Value ?? String.Empty,
                        Type = set.Attribute("type")?.Value ?? String.Empty,
                        Value = set.Value,
                        ItsPublic = Convert.ToBoolean(set.Attribute("itspublic")?.Value),
                        Options = set?.Attribute("options")?.Value ?? string.Empty
                    };
                    Settings.Add(newSetting);     //Инициализировали настройку
                }
            }
        }
    }

    /// <summary>
    /// Добавление нового параметра в новой версии
    /// </summary>
    private static void AppendNewVersion()
    {
    }

    /// <summary>
    /// Получения значения параметра
    /// </summary>
    public static string GetValue(string key)
    {
        string? retValue = null;
        // Exact, case-sensitive key match; with duplicate keys the first loaded wins, and an
        // unknown key returns null.
        var gettedSettting = Settings.FirstOrDefault(x => x.Key == key);
        if (gettedSettting != null)
        {
            retValue = gettedSettting.Value;
        }
        return retValue;
    }
    public static bool GetBool(string key)
    {
        // An unknown key gives null, which Convert.ToBoolean turns into false; other text than
        // true or false throws FormatException.
        return Convert.ToBoolean(GetValue(key));
    }

    public static int GetInt(string key)
    {
        // An unknown key gives 0; non-numeric text throws FormatException and values outside the
        // Int32 range throw OverflowException.
        return Convert.ToInt32(GetValue(key));
    }

    /// <summary>
    /// Сохранение всех настроек
    /// </summary>
    public static async Task Save()
    {
        //Будем точечно сохранять данные в XML, чтобы оставить комментарии                
        XDocument xdoc = XDocument.Load(FILESETTIGS);
        // Only elements already in the file are updated, each matched by its key attribute to the
        // first list entry; list entries with no element in the file are not written.
        XElement? element = xdoc.Element(ROOTSETTINGS);
        if (element != null)
        {
            foreach (XElement group in element.Elements(SETTINGSGROUP))
            {
                foreach (XElement set in group.Elements(SINGLESETTING))
                {
                    Models.Setting? newSetting = Settings.FirstOrDefault(x => x.Key == set.Attribute("key")?.Value);
                    if (newSetting != null)
                    {
                        set.Value = newSetting.Value;
                    }
                }
            }
            xdoc.Save(FILESETTIGS);
        }
    }

    /// <summary>
    /// Добавляет новый параметр настроек (в случае дублирования ничего не добавляет, возвращает -1)    
    /// </summary>
    /// <param name="groupName">Группа настроек</param>
    /// <param name="newSetting">Сам параметр</param>
    public static int Append(string groupName, Models.Setting newSetting)
    {
        if (string.IsNullOrEmpty(groupName))
        {
            return -1;
        }
        //На дублирование
        XDocument xdoc = XDocument.Load(FILESETTIGS);
        XElement? element = xdoc.Element(ROOTSETTINGS);
        if (element != null)
        {
            foreach (XElement group in element.Elements(SETTINGSGROUP))
            {
                foreach (XElement set in group.Elements(SINGLESETTING))
                {
                    // Duplicates are checked against the keys in the file across all groups, not
                    // against the in-memory list; elements with an empty or missing key are
                    // ignored.
                    XAttribute? attribute = set.Attributes().FirstOrDefault(x => x.Name == "key");
                    if (attribute != null && !String.IsNullOrEmpty(attribute.Value))
                    {
                        if (newSetting.Key == attribute.Value)
                        {
                            LogService.Add("Попытка внести параметр с одинаковым Key: " + newSetting.Key, LogType.Error, "System");
                            return -1;
                        }
                    }

                }
            }
        }
        //На дублирование закончили
        //Если запись одинаковая false, то можно добавлять
        XElement settingXml = new XElement(SINGLESETTING);
        settingXml.Value = newSetting.Value;
        settingXml.Add(new XAttribute("key", newSetting.Key));
        // Written in lowercase, so True becomes true, which Init reads back with
        // Convert.ToBoolean.
        settingXml.Add(new XAttribute("itspublic", newSetting.ItsPublic.ToString().ToLower()));
        settingXml.Add(new XAttribute("name", newSetting.Name));
        settingXml.Add(new XAttribute("type", newSetting.Type));
        settingXml.Add(new XAttribute("description", newSetting?.Description ?? string.Empty));
        // The options attribute is written only when non-empty; Init reads its absence as an empty
        // string, so the round trip matches.
        if (!string.IsNullOrEmpty(newSetting?.Options))
        {
            settingXml.Add(new XAttribute("options", newSetting.Options));
        }
        if (element != null)
        {
            // The first group whose name attribute equals groupName receives the setting;
            // otherwise a new group is appended to the root and its name added to
            // SettingCategories.
            var gettedXml = element.Elements(SETTINGSGROUP).FirstOrDefault(x => x.Attribute("name")?.Value == groupName);
            if (gettedXml != null)
            {
                gettedXml.Add(settingXml);
            }
            else
            {
                gettedXml = new XElement(SETTINGSGROUP);
                gettedXml.Add(new XAttribute("name", groupName));
                gettedXml.Add(settingXml);
                element.Add(gettedXml);
                SettingCategories.Add(groupName);
            }
            // The list holds the caller's own object, so later changes to it show up in GetValue
            // and Save.
            Settings.Add(newSetting);
            LogService.Add("В файл настроек добавлен новый параметр: " + newSetting.Key, LogType.Info, "System");
            //В конце сохранить файл xml иначе результат не будет виден на странице
            xdoc.Save(FILESETTIGS);
            return 0;
        }
        // Reached only when the file has no settings root; nothing is changed.
        return -3;
    }

    /// <summary>
    /// Устанавливает параметр настроек
    /// </summary>
    public static bool SetValue(string key, string value)
    {
        XDocument xdoc = XDocument.Load(FILESETTIGS);
        XElement? element = xdoc.Element(ROOTSETTINGS);
        bool isSucces = false;
        if (element != null)
        {
            //Ищем параметр в категории
            foreach (var group in element.Elements(SETTINGSGROUP))
            {
                // Groups are searched in file order and the first match ends the loop, so a key
                // repeated across groups changes only its first element.
                var gettedXml = group.Elements(SINGLESETTING).FirstOrDefault(x => x.Attribute("key")?.Value == key);
                if (gettedXml != null)
                {
                    gettedXml.Value = value;
                    // The file is written before the list is updated; if the key is in the file
                    // but not in the list, only the file changes and the result is still true.
                    xdoc.Save(FILESETTIGS);     //Сохраняем в файл
                    var gettedSetting = Settings.FirstOrDefault(x => x.Key == key);//Устанавливаем его значение в классе настроек
                    if (gettedSetting != null)
                    {
                        gettedSetting.Value = value;
                    }
                    isSucces = true;
                    break;
                }
            }
        }
        return isSucces;
    }
    #endregion
}
