/*
 * Drives the log view model from the page: each time the page becomes visible it runs the refresh
 * command if it can execute. A downward scroll to the bottom of a list asks for more rows and
 * tells the view model whether the layout-runs viewer was the one scrolled.
 */
using AiTrader.ViewModels.AiLog;
using System.Windows;
using System.Windows.Controls;

namespace AiTrader.Views.AiLog
{
    public partial class AiLogPage : UserControl
    {
        public AiLogPage()
        {
            InitializeComponent();
            IsVisibleChanged += AiLogPage_IsVisibleChanged;
        }

        private void AiLogPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // 自修复：页面首次显示（或重新回到页面）时立即刷新一次
            // （例如启动瞬间刷新尚未跑完、或主窗口通过 KeepAlive 缓存此页）
            if (e.NewValue is not true)
                return;
            if (DataContext is AiLogViewModel vm &&
                vm.RefreshCommand.CanExecute(null))
            {
                vm.RefreshCommand.Execute(null);
            }
        }

        private void LogScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only the viewer's own downward scrolls count, so events bubbled from nested
            // scrollers are skipped. Any extent change means the content itself grew or shrank, as
            // after a load, so such an event never triggers another load.
            if (sender is not ScrollViewer scroll ||
                !ReferenceEquals(e.OriginalSource, scroll) ||
                e.VerticalChange <= 0 ||
                e.ExtentHeightChange != 0)
                return;

            // The one-pixel margin lets an offset just short of ScrollableHeight, such as 499.6 of
            // 500, count as the bottom.
            if (scroll.VerticalOffset >= scroll.ScrollableHeight - 1 &&
                DataContext is AiLogViewModel vm)
                vm.LoadMore(ReferenceEquals(scroll, LayoutRunsScrollViewer));
        }
    }
}
