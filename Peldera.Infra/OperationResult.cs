/*
 * Immutable success-or-failure value created only through its two factories. A success carries a
 * null Reason, and a failure carries whatever reason the caller passes.
 */
namespace Peldera.Infra
{
    public sealed class OperationResult
    {
        public bool Succeeded { get; }

        public string Reason { get; }

        private OperationResult(bool succeeded, string reason)
        {
            Succeeded = succeeded;
            Reason = reason;
        }

        public static OperationResult GetSucceedOperationResult()
        {
            return new OperationResult(true, null);
        }

        public static OperationResult GetFailedOperationResult(string reason)
        {
            return new OperationResult(false, reason);
        }
    }
}
