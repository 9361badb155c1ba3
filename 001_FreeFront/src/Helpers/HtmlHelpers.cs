/*
 * Razor HTML helper extensions. InfoSpan wraps caller text in a muted span with an info icon.
 * CategoryTree builds a dropdown of post categories as nested lists by walking the category table
 * depth first from parent id 0. It appends the markup to a per-thread string buffer that its
 * recursive helper also writes to.
 */
using System.Net;
using FreeFront.DataBase;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace FreeFront.Helpers;

public static class HtmlHelpers
{
    public static HtmlString InfoSpan(this IHtmlHelper html, string text)
    {
        string strIcon = "<span class=\"small text-muted\"><i class=\"bi bi-info-circle me-2\"></i>" + text +
                         "</span>";
        return new HtmlString(strIcon);
    }
    
    /// <summary>
    /// The buffer is per thread, so renders on different threads do not mix output;
    /// GetChildCategories appends to it instead of returning strings.
    /// </summary>
    [ThreadStatic]
    private static string treeResult = "";
    public static HtmlString CategoryTree(this IHtmlHelper html)
    {
        // The reset is needed because the field keeps the previous call's output on this thread.
        treeResult = "";
        treeResult += "<div class=\"position-relative d-block\"><div class=\"d-flex btn-group\"><input type=\"text\" class=\"form-control w-100\" onclick=\"showCategory()\" id=\"catName\"  readonly=\"readonly\" style=\"cursor: pointer;\"/><button type=\"button\" onclick=\"showCategory()\" class=\"btn btn-primary\"><i class=\"bi bi-arrow-down-circle\"></i></button></div><div id=\"categoryList\" class=\"position-absolute bg-white p-2 w-100 shadow d-none\" style=\"z-index: 1000; max-height: 400px; overflow: auto;\">";
          
        treeResult += "<ul id=\"tree-cat\">";
        
        GetChildCategories(0);

        treeResult += "</ul></div></div>";
        return new HtmlString(treeResult);
    }

    /// <summary>
    /// Each level opens its own context and reads the children of parentCatId sorted by name. An
    /// item that has children gets a caret span and a nested ul, filled by recursing with its id.
    /// Example: A (id 1) under root with child B (parent 1) yields li A, ul.nested, li B, then the
    /// closing ul and li.
    /// </summary>
    private static void GetChildCategories(int parentCatId)
    {
        List<Models.PostCategory> list;
        using (AppDbContext db = new AppDbContext())
        {
            list = db.PostCategories.AsNoTracking()
                .Where(x => x.ParentId == parentCatId)
                .OrderBy(x => x.Name)
                .ToList();
        }

        if (list.Count > 0)
        {
            foreach (var item in list)
            {
                string strBtn = $"<button type=\"button\" class=\"btn btn-sm btn-outline-primary border-0 w-100 text-start\" data-catid=\"{item.Id}\" data-catname=\"{WebUtility.HtmlEncode(item.Name)}\">{WebUtility.HtmlEncode(item.Name)}</button>";
                if (AnyChildCategory(item.Id))
                {
                    treeResult += "<li><div class=\"btn-group d-flex mb-2\"><span class=\"btn btn-sm btn-outline-primary border-0 caret-tree\"></span>" + strBtn + "</div>";
                    treeResult += "<ul class=\"nested\">";
                    GetChildCategories(item.Id);
                    treeResult += "</ul>";
                    treeResult += "</li>";
                }
                else
                {
                    treeResult += "<li class=\"mb-2\">" + strBtn + "</li>";
                }
            }
        }
    }
    
    /// <summary>
    /// Uses its own short-lived context per call, so the tree costs one query per level plus one
    /// per category.
    /// </summary>
    private static bool AnyChildCategory(int id)
    {
        bool result = false;
        using (AppDbContext db = new AppDbContext())
        {
            result = db.PostCategories.AsNoTracking().Where(x => x.ParentId == id).Any();
        }

        return result;
    }
}
