/*
 * Carries error text as a nullable string collection, so readers must check for null before
 * iterating.
 */
using System.Collections.Generic;

namespace ScaAppClient.Dtos
{
    public sealed class ErrorMessageDto
    {
        public ICollection<string>? ErrorMessage { get; set; }
    }
}
