using System.Windows.Controls;

namespace AiTrader.Views.Profile;

/// <summary>我的发布者主页：页面由其视图模型驱动。</summary>
public partial class MyPublisherProfilePage : UserControl
{
    public MyPublisherProfilePage()
    {
        InitializeComponent();
    }
}
