/*
 * Marker attribute with no members, applied to BaseLegacyController.
 */
using System;

namespace DeadlineRCS.LegacyControllers.Base
{
    public class LegacyControllerAttribute : Attribute
    {
        public LegacyControllerAttribute() { }
    }
}
