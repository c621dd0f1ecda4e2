// Stand-in for MaterialDesignThemes (not served): the Snackbar control, its message queue and
// DialogHost's close command, as far as the program uses them.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>Shows the queued messages one after another, each for the queue's duration.</summary>
    public class SnackbarMessageQueue
    {
        public SnackbarMessageQueue(TimeSpan duration) { Duration = duration; }
        public TimeSpan Duration { get; }
        internal event Action<object> Enqueued;
        /// <summary>
        /// Enqueue shows the content at once and replaces any message on screen, unlike
        /// MaterialDesignThemes, which waits for the current message to close first.
        /// </summary>
        public void Enqueue(object content) => Enqueued?.Invoke(content);
    }

    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).Attach((SnackbarMessageQueue)e.OldValue, (SnackbarMessageQueue)e.NewValue)));

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        private void Attach(SnackbarMessageQueue oldQueue, SnackbarMessageQueue newQueue)
        {
            if (oldQueue != null) oldQueue.Enqueued -= Show;
            if (newQueue != null) newQueue.Enqueued += Show;
        }

        private void Show(object content)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                Content = content;
                Visibility = Visibility.Visible;
                await System.Threading.Tasks.Task.Delay(MessageQueue?.Duration ?? TimeSpan.FromSeconds(3));
                if (Equals(Content, content)) Visibility = Visibility.Collapsed;
            });
        }
    }

    public static class DialogHost
    {
        public static ICommand CloseDialogCommand { get; } = new RoutedCommand("CloseDialog", typeof(DialogHost));
    }
}
