/*
 * Holds one chat message: the sender's name, the text, an image source and a nullable
 * first-message flag. It derives from BaseViewModels, but its auto-properties raise no change
 * events.
 */
namespace Lorrovan.Models
{
    using System;
    using Lorrovan.ViewModels;

    internal class ChatMessages : BaseViewModels
    {
        public string UserName { get; set; }

        public string Message { get; set; }

        public string ImageSource { get; set; }

        public Nullable<bool> FirstMessage { get; set; }
    }
}
