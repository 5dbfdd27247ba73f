using System;
using System.Collections.Generic;

namespace Deadline.LimitGroups
{
    public enum LimitGroupType
    {
        General,
        JobSpecific
    }

    /// <summary>
    /// A limit on how much its holders (workers) may take of it at once, with the stubs that they took. InUse counts
    /// the limit taken by the stubs out, Overage what was taken past the limit.
    /// </summary>
    public class LimitGroup
    {
        public string Name { get; set; } = "";
        public LimitGroupType Type { get; set; }
        public int Limit { get; set; }
        public int InUse { get; set; }
        public int Overage { get; set; }
        public DateTime LastWriteTime { get; set; }
        public List<LimitGroupStub> Stubs { get; set; } = new List<LimitGroupStub>();
    }

    /// <summary>
    /// The part of a limit group's limit that one holder has taken.
    /// </summary>
    public class LimitGroupStub
    {
        public string LimitGroupName { get; set; } = "";
        public string HolderName { get; set; } = "";
        public int LimitUse { get; set; } = 1;
        public bool InOverage { get; set; }
        public DateTime CheckoutTime { get; set; }
    }
}
