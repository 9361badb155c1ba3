/*
 * Entity Framework Core context for users, posts, categories, comments, uploads, plugins, tokens
 * and per-URL view counts. It reads its database provider and connection string from
 * SettingsService whenever it is configured. Because of that, helpers and middleware can create it
 * with new AppDbContext(), and the controller can also receive it by injection.
 */
using FreeFront.Models;
using FreeFront.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace FreeFront.DataBase;

public class AppDbContext:DbContext
{
    public DbSet<UserApp>           Users           {get; set;} = null!;
    public DbSet<UserMeta>          UsersMeta       {get; set;}  = null!;
    public DbSet<FileUpload>        FileUploads     {get; set;}  = null!;
    public DbSet<PostMeta>          PostMetas       {get; set;}  = null!;
    public DbSet<Post>              Posts           {get; set;}  = null!;
    public DbSet<PostCategory>      PostCategories  {get; set;}  = null!;
    public DbSet<ViewUrl>           ViewsUrl        {get; set;}  = null!;
    public DbSet<Comment>           Comments        {get; set;}  = null!;
    public DbSet<Plugin>            Plugins         {get; set;}  = null!;
    public DbSet<UserTokens>        UsersTokens     {get; set;}  = null!;

    public AppDbContext()
    {
        // Both handlers are attached per instance, so every context, whether injected or created
        // with new, sends its tracking and state-change events to UpdateTimestamps.
        ChangeTracker.StateChanged += UpdateTimestamps;
        ChangeTracker.Tracked += UpdateTimestamps;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The two checks are independent exact string comparisons; only SQLITE or MSSQLSERVER
        // selects a provider, and both use the same CONNECTION_STRING setting.
        if (SettingsService.GetValue("DATABASE_PROVIDER") == "SQLITE")
        {
            optionsBuilder.UseSqlite(SettingsService.GetValue("CONNECTION_STRING"));
        }
        
        if (SettingsService.GetValue("DATABASE_PROVIDER") == "MSSQLSERVER")
        {
            optionsBuilder.UseSqlServer(SettingsService.GetValue("CONNECTION_STRING"));
        }
    }
    
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
    }
    
    private static void UpdateTimestamps(object? sender, EntityEntryEventArgs e)
    {
    }
}
