// Stand-ins for the phone's shell and UI: the window, frame, pages and controls hold their values;
// MediaElement stands in for the renderer. What a person does (tap, press back, suspend, resume,
// choose in a dialog) is one plainly named member that raises it. Whatever reaches the app from a
// timer or a person runs through the dispatcher's lock, one thing at a time as on the UI thread.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Normal }

    public sealed class CoreDispatcher
    {
        private static readonly object Gate = new object();

        internal static void Invoke(Action action)
        {
            lock (Gate) action();
        }

        /// <summary>
        /// Runs the callback at once on the calling thread under the shared lock and returns a
        /// finished task, unlike Windows, which queues it to the UI thread and completes once it is
        /// queued.
        /// </summary>
        public Task RunAsync(CoreDispatcherPriority priority, Action agileCallback)
        {
            Invoke(agileCallback);
            return Task.CompletedTask;
        }
    }

    public sealed class CoreWindow
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class CoreApplicationView
    {
        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}

namespace Windows.ApplicationModel
{
    public sealed class SuspendingEventArgs
    {
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        /// <summary>The URIs opened so far, in order.</summary>
        public static List<Uri> Opened { get; } = new List<Uri>();

        /// <summary>
        /// Nothing is launched; the URI is recorded and true returned, where Windows starts the
        /// handling app and reports whether that succeeded.
        /// </summary>
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            Opened.Add(uri);
            return Task.FromResult(true);
        }
    }
}

namespace Windows.ApplicationModel.Appointments
{
    public enum AppointmentRecurrenceUnit { Daily, Weekly, Monthly, Yearly }

    public sealed class AppointmentRecurrence
    {
        public AppointmentRecurrenceUnit Unit { get; set; }
        public uint Interval { get; set; } = 1;
        public DateTimeOffset? Until { get; set; }
    }

    public sealed class Appointment
    {
        public string Subject { get; set; }
        public string Details { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public AppointmentRecurrence Recurrence { get; set; }
    }

    public static class AppointmentManager
    {
        /// <summary>The appointments offered through the add-appointment dialog so far.</summary>
        public static List<Appointment> Shown { get; } = new List<Appointment>();

        public static Task<string> ShowAddAppointmentAsync(Appointment appointment, Rect selection)
        {
            // No dialog appears and a fresh GUID is returned as though the person added the
            // appointment; in Windows a cancelled dialog gives an empty string.
            Shown.Add(appointment);
            return Task.FromResult(Guid.NewGuid().ToString());
        }
    }
}

namespace Windows.UI.Popups
{
    public interface IUICommand
    {
        string Label { get; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand(string label, Action<IUICommand> action)
        {
            Label = label;
            Invoked = action;
        }

        public string Label { get; }
        public Action<IUICommand> Invoked { get; }
    }

    public sealed class MessageDialog
    {
        private readonly TaskCompletionSource<IUICommand> _choice = new TaskCompletionSource<IUICommand>();

        public MessageDialog(string content)
        {
            Content = content;
        }

        /// <summary>The dialog on screen, waiting for a choice.</summary>
        public static MessageDialog Showing { get; private set; }

        public string Content { get; }
        public List<IUICommand> Commands { get; } = new List<IUICommand>();

        public Task<IUICommand> ShowAsync()
        {
            // No default Close command is added when Commands is empty, unlike Windows, and the
            // task completes only when Choose is called.
            Showing = this;
            return _choice.Task;
        }

        /// <summary>A person chooses the command with this label.</summary>
        public void Choose(string label)
        {
            var command = (UICommand)Commands.First(c => c.Label == label);
            Showing = null;
            CoreDispatcher.Invoke(() => command.Invoked?.Invoke(command));
            _choice.SetResult(command);
        }
    }
}

namespace Windows.UI.ViewManagement
{
    public sealed class StatusBar
    {
        private static readonly StatusBar Current = new StatusBar();

        public static StatusBar GetForCurrentView()
        {
            return Current;
        }

        /// <summary>
        /// Does nothing here, where Windows hides the status bar.
        /// </summary>
        public Task HideAsync()
        {
            return Task.CompletedTask;
        }

        public Task ShowAsync()
        {
            return Task.CompletedTask;
        }
    }
}

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs
    {
        public bool Handled { get; set; }
    }

    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;

        /// <summary>
        /// A person presses the phone's back key. False when the app left it unhandled, and so the
        /// phone leaves the app.
        /// </summary>
        public static bool PressBack()
        {
            var args = new BackPressedEventArgs();
            CoreDispatcher.Invoke(() => BackPressed?.Invoke(null, args));
            return args.Handled;
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public sealed class PointerRoutedEventArgs
    {
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public enum NavigationCacheMode { Enabled, Disabled }

    public sealed class NavigationEventArgs
    {
        public NavigationEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }
}

namespace Windows.UI.Xaml.Media
{
    /// <summary>
    /// Lacks the Opening and Buffering states of Windows; after opening with AutoPlay off, the
    /// state stays Closed until Play runs.
    /// </summary>
    public enum MediaElementState { Closed, Playing, Paused, Stopped }

    public class ImageSource
    {
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; }
    }
}

namespace Windows.UI.Xaml
{
    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs
    {
    }

    public sealed class ExceptionRoutedEventArgs : RoutedEventArgs
    {
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }

        public TimeSpan TimeSpan { get; }

        public override string ToString()
        {
            return TimeSpan.ToString();
        }
    }

    public sealed class Window
    {
        public static Window Current { get; } = new Window();

        public UIElement Content { get; set; }

        public Rect Bounds
        {
            // Fixed phone-sized bounds, where Windows reports the window's actual size.
            get { return new Rect(0, 0, 400, 640); }
        }
    }

    public sealed class Application
    {
        public static Application Current { get; } = new Application();

        public event EventHandler<SuspendingEventArgs> Suspending;
        public event EventHandler<object> Resuming;

        /// <summary>The phone suspends the app.</summary>
        public void Suspend()
        {
            CoreDispatcher.Invoke(() => Suspending?.Invoke(this, new SuspendingEventArgs()));
        }

        /// <summary>The phone resumes the app.</summary>
        public void Resume()
        {
            CoreDispatcher.Invoke(() => Resuming?.Invoke(this, null));
        }
    }

    public sealed class DispatcherTimer
    {
        private readonly Timer _timer;
        private bool _running;

        public DispatcherTimer()
        {
            _timer = new Timer(_ => CoreDispatcher.Invoke(() => { if (_running) Tick?.Invoke(this, null); }));
        }

        public TimeSpan Interval { get; set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            _running = true;
            _timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            _running = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }
        public bool IsDoubleTapEnabled { get; set; } = true;
        public bool IsHoldingEnabled { get; set; } = true;
        public bool IsRightTapEnabled { get; set; } = true;

        public event EventHandler<PointerRoutedEventArgs> PointerReleased;

        /// <summary>A person taps the element.</summary>
        public virtual void Tap()
        {
            CoreDispatcher.Invoke(() => PointerReleased?.Invoke(this, new PointerRoutedEventArgs()));
        }
    }

    public class FrameworkElement : UIElement
    {
        public event EventHandler<RoutedEventArgs> Loaded;
        public event EventHandler<RoutedEventArgs> Unloaded;

        internal void RaiseLoaded(bool loaded)
        {
            (loaded ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs());
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public class Page : FrameworkElement
    {
        public UIElement Content { get; set; }
        public Frame Frame { get; internal set; }
        public NavigationCacheMode NavigationCacheMode { get; set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }
    }

    public sealed class Frame : FrameworkElement
    {
        private readonly Stack<Tuple<Page, object>> _backStack = new Stack<Tuple<Page, object>>();
        private object _parameter;

        public Page Content { get; private set; }

        public bool CanGoBack
        {
            get { return _backStack.Count > 0; }
        }

        public bool Navigate(Type sourcePageType, object parameter = null)
        {
            if (Content != null) _backStack.Push(Tuple.Create(Content, _parameter));
            Show((Page)Activator.CreateInstance(sourcePageType), parameter);
            return true;
        }

        public void GoBack()
        {
            // The earlier page instance is shown again whatever its NavigationCacheMode, unlike
            // Windows, which makes a new page when the mode is Disabled.
            var previous = _backStack.Pop();
            Show(previous.Item1, previous.Item2);
        }

        private void Show(Page page, object parameter)
        {
            var left = Content;
            Content = page;
            _parameter = parameter;
            page.Frame = this;
            page.OnNavigatedTo(new NavigationEventArgs(parameter));
            if (left != null) left.RaiseLoaded(false);
            // Media on a page that leaves the screen is released, as the renderer does.
            var grid = left == null ? null : left.Content as Grid;
            if (grid != null) foreach (var media in grid.Children.OfType<MediaElement>()) media.Unload();
            page.RaiseLoaded(true);
        }
    }

    public sealed class Grid : UIElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public sealed class Button : UIElement
    {
        public object Content { get; set; }

        public event EventHandler<RoutedEventArgs> Click;

        /// <summary>A person taps the button.</summary>
        public override void Tap()
        {
            CoreDispatcher.Invoke(() => Click?.Invoke(this, new RoutedEventArgs()));
        }
    }

    public sealed class TextBlock : UIElement
    {
        public string Text { get; set; }
    }

    public sealed class Image : UIElement
    {
        public ImageSource Source { get; set; }
    }

    public sealed class WebView : UIElement
    {
        public Uri Source { get; set; }
    }

    public class ProgressBar : UIElement
    {
        public double Value { get; set; }
        public double Maximum { get; set; } = 100;
    }

    /// <summary>
    /// The renderer: reads the duration from the MP4 movie header, plays by the clock and reports
    /// opening, failure, state changes and the end.
    /// </summary>
    public sealed class MediaElement : UIElement
    {
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly Timer _endTimer;
        private TimeSpan _start;
        private bool _opened;
        private bool _playRequested;

        public MediaElement()
        {
            _endTimer = new Timer(_ => CoreDispatcher.Invoke(OnEnd));
        }

        public bool AutoPlay { get; set; } = true;
        public MediaElementState CurrentState { get; private set; } = MediaElementState.Closed;
        public Duration NaturalDuration { get; private set; }

        public bool CanPause
        {
            get { return _opened; }
        }

        public TimeSpan Position
        {
            get
            {
                // Position comes from a stopwatch running since the last Play, capped at the
                // duration, not from decoded media.
                var position = _start + _clock.Elapsed;
                return position < NaturalDuration.TimeSpan ? position : NaturalDuration.TimeSpan;
            }
        }

        public event EventHandler<RoutedEventArgs> MediaOpened;
        public event EventHandler<RoutedEventArgs> MediaEnded;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event EventHandler<RoutedEventArgs> CurrentStateChanged;

        public void SetSource(IRandomAccessStream stream, string mimeType)
        {
            // The MIME type is ignored and nothing is decoded: the source opens only when it holds
            // a top-level 'moov' box with an 'mvhd' box and a nonzero timescale, and otherwise
            // MediaFailed is raised.
            var duration = ReadMovieDuration(((RandomAccessStream)stream).Stream);
            Task.Run(() => CoreDispatcher.Invoke(() =>
            {
                if (duration == null)
                {
                    MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs());
                    return;
                }
                NaturalDuration = new Duration(duration.Value);
                _opened = true;
                MediaOpened?.Invoke(this, new RoutedEventArgs());
                if (AutoPlay || _playRequested) Play();
            }));
        }

        public void Play()
        {
            if (!_opened)
            {
                _playRequested = true;
                return;
            }
            if (CurrentState == MediaElementState.Playing) return;
            if (_start >= NaturalDuration.TimeSpan) _start = TimeSpan.Zero;
            _clock.Restart();
            _endTimer.Change(NaturalDuration.TimeSpan - _start, Timeout.InfiniteTimeSpan);
            SetState(MediaElementState.Playing);
        }

        public void Pause()
        {
            if (CurrentState != MediaElementState.Playing) return;
            Hold();
            SetState(MediaElementState.Paused);
        }

        public void Stop()
        {
            Hold();
            _start = TimeSpan.Zero;
            SetState(MediaElementState.Stopped);
        }

        private void Hold()
        {
            _start = Position;
            _clock.Reset();
            _endTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        internal void Unload()
        {
            Hold();
            _opened = false;
            CurrentState = MediaElementState.Closed;
        }

        private void OnEnd()
        {
            if (CurrentState != MediaElementState.Playing) return;
            Hold();
            SetState(MediaElementState.Stopped);
            MediaEnded?.Invoke(this, new RoutedEventArgs());
        }

        private void SetState(MediaElementState state)
        {
            CurrentState = state;
            CurrentStateChanged?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// The duration in the 'mvhd' box inside the top-level 'moov' box; null when there is none.
        /// </summary>
        private static TimeSpan? ReadMovieDuration(Stream stream)
        {
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            var moov = FindBox(data, 0, data.Length, "moov");
            if (moov == null) return null;
            var mvhd = FindBox(data, moov.Item1 + 8, moov.Item1 + moov.Item2, "mvhd");
            if (mvhd == null) return null;
            var at = mvhd.Item1 + 8;
            var span = data.AsSpan();
            double timescale, duration;
            if (data[at] == 1)
            {
                timescale = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(at + 20));
                duration = BinaryPrimitives.ReadUInt64BigEndian(span.Slice(at + 24));
            }
            else
            {
                timescale = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(at + 12));
                duration = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(at + 16));
            }
            return timescale > 0 ? TimeSpan.FromSeconds(duration / timescale) : (TimeSpan?)null;
        }

        /// <summary>The offset and size of the first box of this type between start and end.</summary>
        private static Tuple<int, int> FindBox(byte[] data, int start, int end, string type)
        {
            for (var at = start; at + 8 <= end;)
            {
                long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
                if (size == 1 && at + 16 <= end) size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at + 8));
                else if (size == 0) size = end - at;
                if (size < 8 || at + size > end) return null;
                if (Encoding.ASCII.GetString(data, at + 4, 4) == type) return Tuple.Create(at, (int)size);
                at += (int)size;
            }
            return null;
        }
    }
}
