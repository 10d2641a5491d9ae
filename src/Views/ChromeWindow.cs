/*
 * Base class for the borderless themed windows. It applies the style keyed by ChromeWindow and
 * binds the four system window commands to this window. It also exposes header content and
 * button-visibility properties for the template, and pads the border while maximized.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObneTix.App.Views
{
    // 无边框主题窗口的标题栏命令:最小化/最大化/还原/关闭,最大化时让出边框厚度。
    public class ChromeWindow : Window
    {
        /// <summary>
        /// A dependency property, so the window template can bind the title bar's centre content to
        /// it; it defaults to null.
        /// </summary>
        public static readonly DependencyProperty HeaderContentProperty =
            DependencyProperty.Register(nameof(HeaderContent), typeof(object), typeof(ChromeWindow));

        // 标题栏中央的内容。
        public object? HeaderContent { get => GetValue(HeaderContentProperty); set => SetValue(HeaderContentProperty, value); }

        /// <summary>
        /// Both visibility flags default to true, so a derived window shows maximize and close
        /// unless it turns them off.
        /// </summary>
        public static readonly DependencyProperty ShowMaximizeProperty =
            DependencyProperty.Register(nameof(ShowMaximize), typeof(bool), typeof(ChromeWindow), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowCloseProperty =
            DependencyProperty.Register(nameof(ShowClose), typeof(bool), typeof(ChromeWindow), new PropertyMetadata(true));

        // 标题栏是否显示最大化 / 关闭按钮。
        public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }
        public bool ShowClose { get => (bool)GetValue(ShowCloseProperty); set => SetValue(ShowCloseProperty, value); }

        protected ChromeWindow()
        {
            // The style is looked up by the ChromeWindow type key as a dynamic resource, so every
            // derived window gets this shared style rather than one keyed by its own type.
            SetResourceReference(StyleProperty, typeof(ChromeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (_, _) => SystemCommands.MaximizeWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, (_, _) => SystemCommands.RestoreWindow(this)));
            // Close runs through the normal Close, so Closing handlers still run and can cancel
            // it.
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => Close()));
        }

        protected override void OnStateChanged(System.EventArgs e)
        {
            base.OnStateChanged(e);
            // 最大化时窗口超出屏幕的不可见边框会一起露出来(任务栏盖到内容) → 让出这么厚的边。
            var inset = SystemParameters.WindowResizeBorderThickness.Left + SystemParameters.WindowNonClientFrameThickness.Left;
            // Any state other than Maximized resets the border to zero, so the inset exists only
            // while maximized.
            BorderThickness = WindowState == WindowState.Maximized ? new Thickness(inset) : new Thickness(0);
        }
    }
}
