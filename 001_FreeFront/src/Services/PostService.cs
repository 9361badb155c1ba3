/*
 * Seeds the Posts table with the site's built-in pages: a home page, sign-in and account pages, an
 * error page and a set of admin screens. Each page is stored as a Post whose HTML Content is read
 * from a file under Data/pages and whose Url is the route it serves. Init works in two stages. The
 * first five pages are inserted together only when the table has no rows at all; every later page
 * is looked up by its exact Url and inserted with its own SaveChanges only when no row matches, so
 * repeated calls add just the missing ones. AddTestArrayPages separately fills the table with a
 * thousand throwaway posts in one save, and both methods open their own AppDbContext and share no
 * state.
 */
using FreeFront.DataBase;
using FreeFront.Models;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.EntityFrameworkCore;


namespace FreeFront.Services
{
    /// <summary>
    /// Holds only static methods and keeps nothing between calls; each method creates its own
    /// AppDbContext and disposes it through a using block before returning.
    /// </summary>
    public class PostService
    {
        /// <summary>
        /// Nothing in Init updates an existing row, so it can run on every start-up: a page already
        /// present under its Url keeps whatever Content, Title or Roles it has now, including edits
        /// made after seeding. The Data/pages paths are relative, so File.ReadAllText resolves them
        /// against the process's current working directory, not against the assembly location.
        /// </summary>
        public static void Init()
        {
            // One context serves the whole method. Each block below saves before the next
            // FirstOrDefault runs, so every lookup sees the rows written by the blocks above it.
            using (AppDbContext db = new AppDbContext())
            {
                // Создание Главной страницы
                string indexContent = Path.Combine("Data", "pages", "index.html");
                // The five posts from here to the emptiness check are built, and their files read,
                // on every call, even when they will not be added. So index.html, login.html,
                // changepassword.html, profile.html and error.html must be readable whenever Init
                // runs; File.ReadAllText throws if one is absent, and the method exits before this
                // stage saves anything. The home page sets neither Layout nor ItsAuthorizeOnly, so
                // both keep whatever the Post type starts them at.
                Post index = new Post
                {
                    UserId = 0,
                    Content = File.ReadAllText(indexContent),
                    ItsPublic = true,
                    DateCreate = DateTime.Now.ToString(),
                    CommentsEnable = true,
                    DateLastModified = DateTime.Now.ToString(),
                    Description = "Добро пожаловать в систему управления контентом FreeFront CMS",
                    Title = "Главная страница",
                    TypePost = 0,
                    Views = 0,
                    SendVerify = false,
                    PostCategoryId = 0,
                    Url = "/",
                    ItsVerify = true,
                    ItsSystemPage = false,
                };

                // Вход / регистрация
                string loginContent = Path.Combine("Data", "pages", "login.html");

                // Uses _layoutLogin, the same layout as the password change and restore pages, and
                // is reachable without signing in.
                Post login = new Post
                {
                    UserId = 0,
                    Content = File.ReadAllText(loginContent),
                    ItsPublic = true,
                    DateCreate = DateTime.Now.ToString(),
                    CommentsEnable = false,
                    Layout = "_layoutLogin",
                    DateLastModified = DateTime.Now.ToString(),
                    Description = "Вход / регистрация пользователя",
                    Title = "Вход / регистрация",
                    TypePost = 0,
                    Views = 0,
                    SendVerify = false,
                    PostCategoryId = 0,
                    Url = "/login",
                    ItsVerify = true,
                    ItsAuthorizeOnly = false,
                    ItsSystemPage = true,
                };



                // Смена пароля
                string changepasswordContent = Path.Combine("Data", "pages", "changepassword.html");

                // Served at /changepassword with the sign-in layout and open to visitors who are
                // not signed in, like the login page above.
                Post changepassword = new Post
                {
                    UserId = 0,
                    Content = File.ReadAllText(changepasswordContent),
                    ItsPublic = true,
                    DateCreate = DateTime.Now.ToString(),
                    CommentsEnable = false,
                    Layout = "_layoutLogin",
                    DateLastModified = DateTime.Now.ToString(),
                    Description = "Смена пароля пользователя",
                    Title = "Смена пароля",
                    TypePost = 0,
                    Views = 0,
                    SendVerify = false,
                    PostCategoryId = 0,
                    Url = "/changepassword",
                    ItsVerify = true,
                    ItsAuthorizeOnly = false,
                    ItsSystemPage = true,
                };


                // Профиль пользователя
                string profileContent = Path.Combine("Data", "pages", "profile.html");
                // The only one of the first five pages with ItsAuthorizeOnly set to true, and the
                // only one with the plain _layout layout.
                Post profile = new Post
                {
                    UserId = 0,
                    Content = File.ReadAllText(profileContent),
                    ItsPublic = true,
                    DateCreate = DateTime.Now.ToString(),
                    CommentsEnable = false,
                    Layout = "_layout",
                    DateLastModified = DateTime.Now.ToString(),
                    Description = "Профиль пользователя",
                    Title = "Профиль пользователя",
                    TypePost = 0,
                    Views = 0,
                    SendVerify = false,
                    PostCategoryId = 0,
                    Url = "/profile",
                    ItsVerify = true,
                    ItsAuthorizeOnly = true,
                    ItsSystemPage = true,
                };



                // Error 
                string errorContent = Path.Combine("Data", "pages", "error.html");
                // Layout here is the four-character text "null", which is a different value from
                // leaving Layout unset as the home page does.
                Post postError = new Post
                {
                    UserId = 0,
                    Content = File.ReadAllText(errorContent),
                    ItsPublic = true,
                    DateCreate = DateTime.Now.ToString(),
                    CommentsEnable = false,
                    Layout = "null",
                    DateLastModified = DateTime.Now.ToString(),
                    Description = "Страница обработки ошибок",
                    Title = "Страница ошибок",
                    TypePost = 0,
                    Views = 0,
                    SendVerify = false,
                    PostCategoryId = 0,
                    Url = "/error",
                    ItsVerify = true,
                    ItsAuthorizeOnly = false,
                    ItsSystemPage = true,
                };


                // Any() only asks whether at least one row exists. If the table holds a single
                // post of any kind, none of these five is added, even if some of them are missing.
                // For example, a table holding only /restorepassword skips this block, and /,
                // /login, /changepassword, /profile and /error stay absent.
                if (!db.Posts.Any())
                {
                    // The five rows are added in this order and written by one SaveChanges. EF
                    // Core wraps a single SaveChanges in a transaction by default, so they are
                    // stored together or not at all.
                    db.Posts.Add(index);
                    db.Posts.Add(login);
                    db.Posts.Add(changepassword);
                    db.Posts.Add(profile);
                    db.Posts.Add(postError);
                    db.SaveChanges();
                }






                // Востановление пароля
                Post? restorepassword = db.Posts.FirstOrDefault(x => x.Url == "/restorepassword");
                // From here every page follows the same pattern: find a row by exact Url, and only
                // on null read the file, build the post, add it and save. Unlike the first five
                // pages, each of these files is read only when its page is missing. A row with the
                // matching Url but different content counts as present and is left alone.
                if (restorepassword==null)
                {
                    string restorepasswordContent = Path.Combine("Data", "pages", "restorepassword.html");

                    // The restore page shares _layoutLogin with the other sign-in pages and, like
                    // them, does not require authorization.
                    restorepassword = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(restorepasswordContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutLogin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Страница восстановление пароля",
                        Title = "Восстановление пароля",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/restorepassword",
                        ItsVerify = true,
                        ItsAuthorizeOnly = false,
                        ItsSystemPage = true,
                    };
                    db.Posts.Add(restorepassword);
                    // Every page from here on saves on its own. If a later block fails, for
                    // example because its file is missing, the pages saved before it stay, and the
                    // next call inserts only those still absent.
                    db.SaveChanges();
                }




                // Admin Dashboard
                Post? adashboard = db.Posts.FirstOrDefault(x => x.Url == "/admin/home/dashboard");
                // The Url in the lookup and the Url assigned to the new post must stay the same
                // literal in every block. If they differ, the lookup never finds the stored row,
                // and each run inserts another copy.
                if (adashboard == null)
                {
                    // Local names such as carticleCatContent and contentPath are declared inside
                    // each if block, so reusing them in several blocks does not clash.
                    string carticleCatContent = Path.Combine("Data", "pages", "admin.dashboard.html");
                    // Roles is one comma-separated string interpolated from three UserRoles
                    // members: author, moderator and admin. Its text depends on how those members
                    // print. The dashboard, the post list and the post editor carry this
                    // three-role string; every other admin page lists admin alone.
                    adashboard = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(carticleCatContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Панель управления приложением",
                        Title = "Dashboard",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/home/dashboard",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.author},{UserRoles.moderator},{UserRoles.admin}",
                    };
                    db.Posts.Add(adashboard);
                    db.SaveChanges();
                }



                // Admin Users
                Post? users = db.Posts.FirstOrDefault(x => x.Url == "/admin/users");
                // The user list is limited to the admin role, unlike the dashboard, which also
                // admits authors and moderators.
                if (users == null)
                {
                    string contentPath = Path.Combine("Data", "pages", "admin.users.html");
                    users = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(contentPath),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Панель управления пользователями",
                        Title = "Все пользователи",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/users",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(users);
                    db.SaveChanges();
                }





                // Admin Settings
                Post? settings = db.Posts.FirstOrDefault(x => x.Url == "/admin/settings");
                // Application settings are admin only and use the same admin layout as the other
                // back-office pages.
                if (settings == null)
                {
                    string contentPath = Path.Combine("Data", "pages", "admin.settings.html");
                    settings = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(contentPath),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Основные настройки приложения",
                        Title = "Настройки приложения",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/settings",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(settings);
                    db.SaveChanges();
                }





                // Admin Все записи и страницы
                Post? apostlist = db.Posts.FirstOrDefault(x => x.Url == "/admin/posts");
                // Carries the same three roles as the dashboard and the post editor, so authors
                // and moderators who can open the list can also open the editor it leads to.
                if (apostlist == null)
                {
                    string carticleCatContent = Path.Combine("Data", "pages", "admin.posts.html");
                    apostlist = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(carticleCatContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Все страницы и записи приложения",
                        Title = "Все записи",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/posts",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.author},{UserRoles.moderator},{UserRoles.admin}",
                    };
                    db.Posts.Add(apostlist);
                    db.SaveChanges();
                }




                // Admin Записи/страницы - redactor
                Post? aaddpost = db.Posts.FirstOrDefault(x => x.Url == "/admin/posts/addedite");
                // Adding and editing a post share this single Url and page.
                if (aaddpost == null)
                {
                    string carticleCatContent = Path.Combine("Data", "pages", "admin.posts.addedite.html");
                    aaddpost = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(carticleCatContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Редактор записи",
                        Title = "Редактор записи",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/posts/addedite",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.author},{UserRoles.moderator},{UserRoles.admin}",
                    };
                    db.Posts.Add(aaddpost);
                    db.SaveChanges();
                }



                // Admin Записи/страницы пользователей
                Post? userContentEditor = db.Posts.FirstOrDefault(x => x.Url == "/admin/usermeta");
                // The user-records editor at /admin/usermeta is limited to the admin role.
                if (userContentEditor == null)
                {
                    string umetaContent = Path.Combine("Data", "pages", "admin.usermeta.html");
                    userContentEditor = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(umetaContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Редактор записей пользователей",
                        Title = "Редактор записей UserMeta",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/usermeta",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(userContentEditor);
                    db.SaveChanges();
                }



                // Admin Статистика
                Post? anal = db.Posts.FirstOrDefault(x => x.Url == "/admin/analitics");
                // The view statistics page is admin only. Its lookup Url and stored Url use the
                // same spelling, which is what keeps reruns from inserting it again.
                if (anal == null)
                {
                    string analConstent = Path.Combine("Data", "pages", "admin.analitics.html");
                    anal = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(analConstent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Статистика просмотров",
                        Title = "Статистика просмотров",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/analitics",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(anal);
                    db.SaveChanges();
                }




                // Admin Комментарии
                Post? comm = db.Posts.FirstOrDefault(x => x.Url == "/admin/comments");
                // The comments page, like the other admin pages seeded after it, is admin only and
                // disables comments on itself.
                if (comm == null)
                {
                    string carticleCatContent = Path.Combine("Data", "pages", "admin.comments.html");

                    comm = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(carticleCatContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Комментарии пользователей",
                        Title = "Комментарии",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/comments",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(comm);
                    db.SaveChanges();
                }




                // Admin ThemeEditor
                Post? ateditor = db.Posts.FirstOrDefault(x => x.Url == "/admin/themeeditor");
                // The theme editor page reads admin.themeeditor.html and is reachable only by the
                // admin role.
                if (ateditor == null)
                {
                    string ateditorContent = Path.Combine("Data", "pages", "admin.themeeditor.html");
                    ateditor = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(ateditorContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Редактор темы, макета и ресурсов темы",
                        Title = "Редактор темы",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/themeeditor",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(ateditor);
                    db.SaveChanges();
                }




                // Admin UserAddEdite
                Post? usAE = db.Posts.FirstOrDefault(x => x.Url == "/admin/users/addedite");
                // The user add and edit page sits under /admin/users/addedite, a separate row from
                // the /admin/users list seeded earlier.
                if (usAE == null)
                {
                    string carticleCatContent = Path.Combine("Data", "pages", "admin.users.addedite.html");
                    usAE = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(carticleCatContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Редактор информации о пользователе",
                        Title = "Редактор пользователя",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/users/addedite",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(usAE);
                    db.SaveChanges();
                }







                // Admin PostCategories
                Post? postCat = db.Posts.FirstOrDefault(x => x.Url == "/admin/postcategories");
                // Category management is a separate page from its add and edit screen below, and
                // each gets its own row and Url.
                if (postCat == null)
                {
                    string carticleCatContent = Path.Combine("Data", "pages", "admin.postcategories.html");
                    postCat = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(carticleCatContent),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Управление категориями приложения",
                        Title = "Управление категорий",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/postcategories",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(postCat);
                    db.SaveChanges();
                }






                // Admin PostCategories AddEdite
                Post? postCatAE = db.Posts.FirstOrDefault(x => x.Url == "/admin/postcategories/addedite");
                // This block uses the variable name carticleCatContentPath, but like the others it
                // holds only the relative file path that is read when the page is missing.
                if (postCatAE == null)
                {
                    string carticleCatContentPath = Path.Combine("Data", "pages", "admin.postcategories.addedite.html");
                    postCatAE = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(carticleCatContentPath),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Редактировать / создать категорию",
                        Title = "Редактир категории",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/postcategories/addedite",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(postCatAE);
                    db.SaveChanges();
                }




                // Плагины
                Post? aplug = db.Posts.FirstOrDefault(x => x.Url == "/admin/plugins");
                // The plugins page, like the themes page after it, is admin only and uses the
                // admin layout.
                if (aplug == null)
                {
                    string settingPath = Path.Combine("Data", "pages", "admin.plugins.html");
                    aplug = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(settingPath),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Управление плагинами",
                        Title = "Плагины",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/plugins",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(aplug);
                    db.SaveChanges();
                }




                // Темы
                Post? atheme = db.Posts.FirstOrDefault(x => x.Url == "/admin/themes");
                if (atheme == null)
                {
                    string settingPath = Path.Combine("Data", "pages", "admin.themes.html");
                    atheme = new Post
                    {
                        UserId = 0,
                        Content = File.ReadAllText(settingPath),
                        ItsPublic = true,
                        DateCreate = DateTime.Now.ToString(),
                        CommentsEnable = false,
                        Layout = "_layoutAdmin",
                        DateLastModified = DateTime.Now.ToString(),
                        Description = "Управление темами",
                        Title = "Темы",
                        TypePost = 0,
                        Views = 0,
                        SendVerify = false,
                        PostCategoryId = 0,
                        Url = "/admin/themes",
                        ItsVerify = true,
                        ItsAuthorizeOnly = true,
                        ItsSystemPage = true,
                        Roles = $"{UserRoles.admin}",
                    };
                    db.Posts.Add(atheme);
                    // This is the last save in Init. The context is disposed when the using block
                    // closes right after it.
                    db.SaveChanges();
                }
            }



        }


        /// <summary>
        /// Init never calls this method, and it does no existence check. Each call adds a thousand
        /// more rows, so a second call stores another set with the same Urls /0 to /999.
        /// </summary>
        public static void AddTestArrayPages()
        {
            // Progress is written to the console before the posts are built and again before they
            // are saved.
            Console.WriteLine("Создание 1000 тестовых записей Post...");
            List<Post> testPosts = new List<Post>();
            // The loop counter i runs from 0 to 999, giving Urls "/0" to "/999". The same number
            // is appended to Title and Description, so iteration 7 gets Url "/7" and a Title
            // ending in " 7".
            for (int i = 0; i < 1000; i++)
            {
                // Guid.NewGuid gives every post a distinct text, even across separate calls. That
                // text becomes the Content paragraph and the start of Title and Description.
                string rnd = $"Тестовая запись: {Guid.NewGuid()}";
                // Unlike the pages in Init, the test posts have Layout set to an empty string and
                // both ItsAuthorizeOnly and ItsSystemPage set to true. DateCreate and
                // DateLastModified come from two separate DateTime.Now calls, turned to text in
                // the current culture's format, so they can differ when a second boundary falls
                // between them.
                testPosts.Add(new Post
                {
                    UserId = 0,
                    Content = "<p>" + rnd + "</p>",
                    ItsPublic = true,
                    DateCreate = DateTime.Now.ToString(),
                    CommentsEnable = false,
                    Layout = "",
                    DateLastModified = DateTime.Now.ToString(),
                    Description = rnd + " " + i,
                    Title = rnd + " " + i,
                    TypePost = 0,
                    Views = 0,
                    SendVerify = false,
                    PostCategoryId = 0,
                    Url = "/" + i,
                    ItsVerify = true,
                    ItsAuthorizeOnly = true,
                    ItsSystemPage = true
                });
            }


            // Сохраняем все в БД за одну транзакцию
            Console.WriteLine("Сохранение тестовых записей в БД...");
            // The context is opened only after the whole list is built in memory, so the database
            // is used just for the final save.
            using (var db = new AppDbContext())
            {
                // AddRange marks all thousand posts as added in one step. Nothing reaches the
                // database until the SaveChanges below.
                db.Posts.AddRange(testPosts);
                // Because there is one SaveChanges, EF Core's default transaction either stores
                // all thousand posts or none of them if any insert fails.
                db.SaveChanges(); // Один вызов для всех записей
            }
        }
    }
};
