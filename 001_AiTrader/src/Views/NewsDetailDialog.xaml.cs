/*
 * Shows one ServerNewsItem by making it the window's DataContext for the bindings, and its button
 * only closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.Models;

namespace AiTrader.Views;

public partial class NewsDetailDialog : Window
{
    public NewsDetailDialog(ServerNewsItem item)
    {
        InitializeComponent();
        DataContext = item;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
