using System;

namespace Synotec.Common
{
    /// <summary>
    /// Stand-in app user ids for task assignment. A form formula (TASK-FIRSTAVAILABLE,
    /// TASK-FIRSTTOCLAIM, TASK-ALLTOCOMPLETE) answers one of them in place of a real user's id,
    /// and the server resolves it when it creates the task: the first available user, whoever
    /// claims the task first, or every user, each of whom must complete it.
    /// </summary>
    public static class TaskCommon
    {
        public static readonly Guid FirstAvailableId = Guid.Parse("00000000-0000-0000-0000-000000000101");
        public static readonly Guid FirstToClaimId = Guid.Parse("00000000-0000-0000-0000-000000000102");
        public static readonly Guid AllToCompleteId = Guid.Parse("00000000-0000-0000-0000-000000000103");
    }
}
