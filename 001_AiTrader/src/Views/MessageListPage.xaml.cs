/*
 * Shows the message list by using the supplied view model as its DataContext, with no other logic
 * in code-behind.
 */
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>消息中心页：页面由其视图模型驱动。</summary>
public partial class MessageListPage : UserControl
{
    public MessageListPage(MessageListViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
