/*
 * Seeds and reads post categories, opening a new AppDbContext in each method so no context
 * outlives a call. Init adds starter rows only when the table is empty. GetAll and GetSingle load
 * entities with AsNoTracking, so the disposed context never tracked them.
 */
using FreeFront.DataBase;
using FreeFront.Models;
using Microsoft.EntityFrameworkCore;

namespace FreeFront.Services
{
    public class PostCategoriesService
    {
        public static void Init()
        {
            using (AppDbContext context = new AppDbContext())
            {
                // Checking for any existing row lets Init run on every start: the five categories
                // are added once, and a table holding even one category is left unchanged.
                if (!context.PostCategories.Any())
                {
                    PostCategory newPostCategory = new PostCategory() { Name = "Без категории", NameUrl = "category0", ParentId = 0 };
                    context.PostCategories.Add(newPostCategory);

                    newPostCategory = new PostCategory() { Name = "Категория 1", NameUrl = "category1", Description = "Описание категории", ParentId = 0 };
                    context.PostCategories.Add(newPostCategory);

                    newPostCategory = new PostCategory() { Name = "Категория 2", NameUrl = "category2", ParentId = 0 };
                    context.PostCategories.Add(newPostCategory);

                    newPostCategory = new PostCategory() { Name = "Категория 3", NameUrl = "category3", ParentId = 0 };
                    context.PostCategories.Add(newPostCategory);

                    newPostCategory = new PostCategory() { Name = "Категория 4", NameUrl = "category4", ParentId = 2 };
                    context.PostCategories.Add(newPostCategory);

                    // A single SaveChanges writes all five inserts; without it, the Add calls
                    // would be lost when the context is disposed.
                    context.SaveChanges();
                }
            }
        }

        public static List<PostCategory> GetAll()
        {
            List<PostCategory> Result = new List<PostCategory>();
            using (AppDbContext context = new AppDbContext())
            {
                Result.AddRange(context.PostCategories.AsNoTracking().ToArray());
            }
            return Result;
        }

        public static PostCategory? GetSingle(int id)
        {
            PostCategory? Result;
            using (AppDbContext context = new AppDbContext())
            {
                // Yields null when no category has this id, so callers must check the result.
                Result = context.PostCategories.AsNoTracking().FirstOrDefault(x => x.Id == id);
            }
            return Result;
        }
    }
}
