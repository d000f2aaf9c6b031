/*
 * Code-behind for the indicator list panel; the constructor only calls InitializeComponent to load
 * the XAML-defined content.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using AiTrader.Services;

namespace AiTrader.Views.Controls
{
    /// <summary>指标列表面板。</summary>
    public partial class IndicatorListPanel : UserControl
    {
        public IndicatorListPanel()
        {
            InitializeComponent();
        }
    }
}
