/*
 * Wraps a resolved secret string so that it converts implicitly to string, and ToString returns
 * the secret itself.
 */
namespace Peldera.Infra
{
    public sealed class SecretStoreString
    {
        private string Value { get; }


        public SecretStoreString(string resolvedSecret)
        {
            Value = resolvedSecret;
        }

        /// <summary>
        /// Converting a null SecretStoreString throws NullReferenceException.
        /// </summary>
        public static implicit operator string(SecretStoreString secretStoreString) =>
            secretStoreString.Value;

        public override string ToString() =>
            Value;
    }
}
