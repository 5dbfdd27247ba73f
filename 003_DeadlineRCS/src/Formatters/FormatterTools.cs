/*
 * Extension that reports whether the current endpoint's controller type carries
 * LegacyControllerAttribute, which selects the legacy serializer.
 */
using Deadline;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace DeadlineRCS.Formatters
{
    public static class FormatterTools
    {
        public static bool IsLegacyController(this HttpContext context) => context.GetEndpoint().Metadata.GetMetadata<ControllerActionDescriptor>().ControllerTypeInfo.AsType().HasAttribute<LegacyControllerAttribute>();
    }
}
