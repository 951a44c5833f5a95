using System.Collections.Generic;

namespace ScaAppClient.Dtos
{
    /// <summary>
    /// Error Message DTO
    /// </summary>
    public sealed class ErrorMessageDto
    {
        /// <summary>
        /// Gets or sets the errorMessage
        /// </summary>
        public ICollection<string> ErrorMessage { get; set; }
    }
}
