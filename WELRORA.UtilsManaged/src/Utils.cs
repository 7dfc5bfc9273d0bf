using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Helpers shared by all parts: tracing, exception reports, folders, XML files, byte dumps,
    /// USB events, images and small WPF conveniences. The WPF ones run only where WPF is loaded.
    /// This file holds the exception handling and the WPF helpers; the other Utils.*.cs files
    /// hold the rest.
    /// </summary>
    public static partial class Utils
    {
        #region exceptions

        public static event EventHandler<ApplicationExceptionEventArgs> ApplicationExceptionOccurred;

        public static string DescribeException(this Exception ex)
        {
            var sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(string.Format("{0}: {1}", e.GetType().FullName, e.Message));
                sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        public static string DescribeExpectedException(Exception ex)
        {
            return string.Format("Expected exception {0}: {1}", ex.GetType().Name, ex.Message);
        }

        /// <summary>
        /// Traces the exception, tells the listeners of ApplicationExceptionOccurred and, in a WPF
        /// application, shows it.
        /// </summary>
        public static void HandleException(this Exception ex)
        {
            Trace.WriteLine(Timestamp + DescribeException(ex));
            ApplicationExceptionOccurred?.Invoke(null, new ApplicationExceptionEventArgs(ex));
            if (WpfLoaded)
            {
                ShowException(ex);
            }
        }

        /// <summary>
        /// For exceptions the caller anticipates: traces the short description and, when asked and
        /// in a WPF application, shows the message. ApplicationExceptionOccurred is not raised.
        /// </summary>
        public static void HandleExpectedException(Exception ex, bool showMessage)
        {
            Trace.WriteLine(Timestamp + DescribeExpectedException(ex));
            if (showMessage && WpfLoaded)
            {
                ShowExpectedException(ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowException(Exception ex)
        {
            if (Application.Current != null)
            {
                MessageBox.Show(ex.Message, ex.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowExpectedException(Exception ex)
        {
            if (Application.Current != null)
            {
                MessageBox.Show(ex.Message, ex.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// True in a process that has loaded WPF; tests under Mono have none (their stand-in of
        /// PresentationFramework holds no Application).
        /// </summary>
        static bool WpfLoaded
        {
            get { return AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework" && a.GetType("System.Windows.Application") != null); }
        }

        #endregion

        #region numbers

        public static int clip(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        #endregion

        #region WPF

        /// <summary>
        /// Traces the message and shows it in a message box on the owner's thread; the owner may be
        /// null.
        /// </summary>
        public static MessageBoxResult MessageBoxShow(Window owner, string message, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            Trace.WriteLine(Timestamp + "MessageBox: " + message);
            Func<MessageBoxResult> show = () => owner != null
                ? MessageBox.Show(owner, message, owner.Title, button, icon, defaultResult)
                : MessageBox.Show(message, "", button, icon, defaultResult);
            MessageBoxResult result = owner != null && !owner.CheckAccess() ? owner.Dispatcher.Invoke(show) : show();
            Trace.WriteLine(Timestamp + "MessageBox answer: " + result);
            return result;
        }

        public static MessageBoxResult MessageBoxShow(Window owner, string message, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBoxShow(owner, message, button, icon, MessageBoxResult.None);
        }

        public static MessageBoxResult MessageBoxShow(string message, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return MessageBoxShow(null, message, button, icon, defaultResult);
        }

        public static void MessageBoxFail(Window owner, string message)
        {
            MessageBoxShow(owner, message, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
        }

        public static void MessageBoxNotYetImplemented(Window owner)
        {
            MessageBoxShow(owner, "Not yet implemented", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
        }

        /// <summary>
        /// Makes a dialog look like and belong to the window that opens it: the source becomes its
        /// owner (so WindowStartupLocation CenterOwner works) once the source is on screen.
        /// </summary>
        public static void CopyWindowStyle(Window target, Window source)
        {
            if (source == null)
            {
                return;
            }
            target.Icon = source.Icon;
            target.Style = source.Style;
            target.FontFamily = source.FontFamily;
            target.FontSize = source.FontSize;
            if (source != target && PresentationSource.FromVisual(source) != null)
            {
                target.Owner = source;
            }
        }

        /// <summary>
        /// Dims the window's content while another window (a dialog) is in front of it and
        /// restores it when the window is active again.
        /// </summary>
        public static void IndicateShowingDialog(Window window, bool showingDialog)
        {
            UIElement content = window.Content as UIElement;
            if (content != null)
            {
                content.Opacity = showingDialog ? 0.6 : 1.0;
            }
        }

        public static Window GetParentWindow(this DependencyObject element)
        {
            return Window.GetWindow(element);
        }

        /// <summary>
        /// Queues the action on the object's UI thread and returns at once.
        /// </summary>
        public static void QueueInvoke(this DispatcherObject target, Action action)
        {
            target.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Runs the action on the object's UI thread and waits for it.
        /// </summary>
        public static void Invoke(this DispatcherObject target, Action action)
        {
            if (target.CheckAccess())
            {
                action();
            }
            else
            {
                target.Dispatcher.Invoke(action);
            }
        }

        #endregion
    }
}
