// Stands in for the shop platform's Nop.Web.Framework assembly: admin controllers' base class, filters, models,
// menu and validators.
using FluentValidation;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    using Nop.Web.Framework.Mvc;

    /// <summary>
    /// Base class of a plugin's controllers.
    /// </summary>
    public abstract class BasePluginController : Controller
    {
        /// <summary>
        /// An error for a grid or script: { error = "..." }.
        /// </summary>
        protected JsonResult ErrorJson(object error) => Json(new { error });

        /// <summary>
        /// The access denied error as JSON.
        /// </summary>
        protected async Task<IActionResult> AccessDeniedJsonAsync()
        {
            var localizationService = HttpContext.RequestServices.GetRequiredService<ILocalizationService>();
            return ErrorJson(await localizationService.GetResourceAsync("Admin.AccessDenied.Description"));
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>
    /// An empty JSON answer.
    /// </summary>
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null)
        {
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Only customers in the Administrators role reach the admin area.
    /// </summary>
    public sealed class AuthorizeAdminAttribute : TypeFilterAttribute
    {
        public AuthorizeAdminAttribute(bool ignore = false) : base(typeof(AuthorizeAdminFilter))
        {
            Arguments = new object[] { ignore };
        }

        private sealed class AuthorizeAdminFilter(bool ignore, IWorkContext workContext, IRepository<CustomerRole> roleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleRepository) : IAsyncAuthorizationFilter
        {
            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (ignore)
                    return;

                var customer = await workContext.GetCurrentCustomerAsync();
                var isAdmin = customer != null && await (from customerRole in customerRoleRepository.Table
                                                         join role in roleRepository.Table on customerRole.CustomerRoleId equals role.Id
                                                         where customerRole.CustomerId == customer.Id && role.Active
                                                             && role.SystemName == NopCustomerDefaults.AdministratorsRoleName
                                                         select role.Id).AnyAsync();
                if (!isAdmin)
                    context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }

    /// <summary>
    /// The action needs one of the named permissions.
    /// </summary>
    public sealed class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : this(new[] { permissionSystemName })
        {
        }

        public CheckPermissionAttribute(string[] permissionSystemNames) : base(typeof(CheckPermissionFilter))
        {
            Arguments = new object[] { permissionSystemNames };
        }

        private sealed class CheckPermissionFilter(string[] permissionSystemNames, IPermissionService permissionService,
            ILocalizationService localizationService) : IAsyncAuthorizationFilter
        {
            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                foreach (var permission in permissionSystemNames)
                {
                    if (await permissionService.AuthorizeAsync(permission))
                        return;
                }

                context.Result = new ContentResult
                {
                    StatusCode = StatusCodes.Status403Forbidden,
                    Content = await localizationService.GetResourceAsync("Admin.AccessDenied.Description")
                };
            }
        }
    }

}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// A property's label, from a locale resource.
    /// </summary>
    public sealed class NopResourceDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }
    }

    /// <summary>
    /// Gives labels marked with <see cref="NopResourceDisplayNameAttribute"/> the resource text.
    /// </summary>
    public class NopResourceDisplayNameProvider(IHttpContextAccessor httpContextAccessor) : IDisplayMetadataProvider
    {
        public void CreateDisplayMetadata(DisplayMetadataProviderContext context)
        {
            if (context.Attributes.OfType<NopResourceDisplayNameAttribute>().FirstOrDefault() is not { } attribute)
                return;

            context.DisplayMetadata.DisplayName = () =>
                httpContextAccessor.HttpContext?.RequestServices.GetService<ILocalizationService>()?
                    .GetResourceAsync(attribute.ResourceKey).GetAwaiter().GetResult() ?? attribute.ResourceKey;
        }
    }
}

namespace Nop.Web.Framework.Mvc.Razor
{
    /// <summary>
    /// Base of the admin views: T(key) gives a resource text, formatted with the arguments.
    /// </summary>
    public abstract class NopRazorPage<TModel> : Microsoft.AspNetCore.Mvc.Razor.RazorPage<TModel>
    {
        public string T(string resourceKey, params object[] args)
        {
            var text = Context.RequestServices.GetRequiredService<ILocalizationService>().GetResourceAsync(resourceKey).GetAwaiter().GetResult();
            return args.Length == 0 ? text : string.Format(text, args);
        }
    }
}

namespace Nop.Web.Framework.Models
{
    /// <summary>
    /// Base of every admin model.
    /// </summary>
    public record BaseNopModel;

    /// <summary>
    /// A model of an entity.
    /// </summary>
    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>
    /// Paging of a grid's request.
    /// </summary>
    public record BaseSearchModel : BaseNopModel
    {
        /// <summary>
        /// The 1-based page.
        /// </summary>
        public int Page { get; set; } = 1;

        public int PageSize { get; set; } = 15;

        public void SetGridPageSize(int pageSize = 15) => PageSize = pageSize;
    }

    /// <summary>
    /// One page of a grid's rows.
    /// </summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    using Nop.Web.Framework.Models;

    public static class PagedListModelExtensions
    {
        /// <summary>
        /// Fills a grid page from a page of entities.
        /// </summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            var data = new List<TModel>();
            await foreach (var item in dataFillFunction())
                data.Add(item);

            listModel.Data = data;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Menu
{
    /// <summary>
    /// An entry of the admin menu.
    /// </summary>
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool Visible { get; set; }
        public string IconClass { get; set; }
        public IList<string> PermissionNames { get; set; } = new List<string>();
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}

namespace Nop.Web.Framework.Events
{
    using Nop.Web.Framework.Menu;

    /// <summary>
    /// Published when the admin menu is built, so plugins can add entries.
    /// </summary>
    public class AdminMenuCreatedEvent(AdminMenuItem rootMenuItem, string pathBase = "")
    {
        public AdminMenuItem RootMenuItem { get; } = rootMenuItem;

        public string GetMenuItemUrl(string controllerName, string actionName)
            => $"{pathBase}/{AreaNames.ADMIN}/{controllerName}/{actionName}";
    }
}

namespace Nop.Web.Framework.Validators
{
    /// <summary>
    /// Base of the admin models' validators.
    /// </summary>
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel>
    {
    }

    public static class ValidatorExtensions
    {
        /// <summary>
        /// A message that comes from an asynchronous lookup.
        /// </summary>
        public static IRuleBuilderOptions<TModel, TProperty> WithMessageAwait<TModel, TProperty>(
            this IRuleBuilderOptions<TModel, TProperty> rule, Task<string> errorMessage)
            => rule.WithMessage(errorMessage.GetAwaiter().GetResult());
    }
}
