/*
 * Sends an HTML-formatted message through a Telegram bot to each administrator chat ID listed in
 * the settings, writing problems to the console instead of throwing.
 */
using Telegram.Bot;

namespace FreeFront.Services;

/// <summary>
/// Сервис для работы с телеграм ботом
/// </summary>
public class TelegramBotService
{
    TelegramBotClient botClient;
    /// <summary>
    /// Read when the instance is created, so SettingsService.Init must already have run; later
    /// changes to the setting don't reach an existing instance.
    /// </summary>
    string botKey = SettingsService.GetValue("TGBotKey");
    /// <summary>
    /// Отсылает сообщение админам
    /// </summary>
    /// <param name="text">Текст</param>
    public async Task SendMessageAdminAsync(string text)
    {
        try
        {
            if (SettingsService.GetBool("TGEnable"))
            {
                if (string.IsNullOrEmpty(botKey))
                {
                    Console.WriteLine("Telegram. Необходимо указать BotKey в настройках приложения");
                    return;
                }
                string IdAdmins = SettingsService.GetValue("TGIdAdmin");
                if (string.IsNullOrEmpty(IdAdmins))
                {
                    Console.WriteLine("Telegram. Необходимо указать получателей сообщений");
                    return;
                }
                // IDs are separated by semicolons, e.g. "11; 22;" yields 11 and 22; a non-numeric
                // entry throws, is caught below, and the remaining admins are skipped.
                foreach (var admin in IdAdmins.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var chatMsgId = Convert.ToInt64(admin);
                    await botClient.SendMessage(chatId: chatMsgId, text: text, parseMode: Telegram.Bot.Types.Enums.ParseMode.Html);
                }
                return;
            }
            Console.WriteLine("Telegram оповещения запрещены настройками приложения");

        }
        catch (Exception ex)
        {
            Console.WriteLine("Telegram. ERROR: " + ex.Message +" "+ex.StackTrace);
        }
    }
    public TelegramBotService()
    {
        // Without a key no client is created; SendMessageAdminAsync returns before using the
        // client in that case.
        if (!string.IsNullOrEmpty(botKey))
            botClient = new TelegramBotClient(new TelegramBotClientOptions(botKey, SettingsService.GetValue("TGApiUrl")));
    }
}
