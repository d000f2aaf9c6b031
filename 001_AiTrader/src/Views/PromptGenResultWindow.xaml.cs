/*
 * Sends one section of a custom prompt set, together with the user's change request, to the AI and
 * shows the revision as it streams in. Send_Click writes streamed progress into the summary and
 * result boxes, then stores the final text in _revised and enables saving. Each later send revises
 * that stored text, not the saved section, so requests build on one another. Save_Click copies
 * _revised into the matching section of the set and persists all three sections. It sets IsSaved
 * and closes with DialogResult true only when that write succeeds. Closing the window cancels any
 * request still running through _closing.
 */
using System.Net.Http;
using System.Windows;
using AiTrader.Models.Logs;
using AiTrader.Services;

namespace AiTrader.Views;

/// <summary>
/// 「！AI！」改写：把所选段（分析 / 风控 / 监控）的系统提示词连同用户的修改要求交给 AI，
/// 流式显示修改结果；保存时写回该自定义提示词集，<see cref="IsSaved"/> 为 true。
/// </summary>
public partial class PromptGenResultWindow : Window
{
    private readonly PromptSetRow _set;
    private readonly PromptTab _tab;
    private readonly PromptStore _prompts;
    private readonly TradeAnalysisAiClient _ai;
    private readonly BillingService _billing;
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Null until a round succeeds. While it is null, Save stays disabled, both after a failed
    /// first round and in Save_Click.
    /// </summary>
    private string? _revised;
    /// <summary>
    /// Guards against a second round starting while one is still awaited, because the async void
    /// handler can be re-entered.
    /// </summary>
    private bool _running;

    public bool IsSaved { get; private set; }

    public PromptGenResultWindow(PromptSetRow set, PromptTab tab, PromptStore prompts, TradeAnalysisAiClient ai,
        BillingService billing)
    {
        InitializeComponent();
        _set = set;
        _tab = tab;
        _prompts = prompts;
        _ai = ai;
        _billing = billing;
        HeaderText.Text = $"AI 改写 · {set.Name} · {TabName(tab)}";
        CurrentBox.Text = Current;
        Closed += (_, _) => _closing.Cancel();
    }

    /// <summary>
    /// Any tab other than Risk or Monitor falls through to the analysis section. Save_Click's
    /// switch uses the same mapping.
    /// </summary>
    private string Current => _tab switch
    {
        PromptTab.Risk => _set.Risk,
        PromptTab.Monitor => _set.Monitor,
        _ => _set.Analysis,
    };

    private static string TabName(PromptTab tab) => tab switch
    {
        PromptTab.Risk => "风控提示词",
        PromptTab.Monitor => "持仓监控提示词",
        _ => "分析提示词",
    };

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var request = RequestBox.Text.Trim();
        // A click while a round is running returns without any message. A blank request only shows
        // the hint.
        if (_running || request.Length == 0)
        {
            if (request.Length == 0) StatusText.Text = "请先写下修改要求。";
            return;
        }
        _running = true;
        SendButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        StatusText.Text = "AI 正在修改…";
        try
        {
            // Background of the set being edited; the AI keeps everything the request does not touch.
            string background = $"提示词集「{_set.Name}」，分析周期 {_set.Timeframes}，本段为{TabName(_tab)}。";
            // The conversation history is passed empty, so only the current text and the newest
            // request reach the AI.
            var revision = await _ai.RevisePromptStreamAsync(background, Array.Empty<ConversationTurn>(),
                _revised ?? Current, request,
                progress => Dispatcher.BeginInvoke(() =>
                {
                    SummaryText.Text = progress.Summary;
                    ResultBox.Text = progress.Content;
                }), _closing.Token);
            _revised = revision.Content;
            SummaryText.Text = revision.Summary;
            ResultBox.Text = revision.Content;
            SaveButton.IsEnabled = true;
            StatusText.Text = "修改完成，可继续提出要求，或保存修改。";
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
            or OperationCanceledException or System.Text.Json.JsonException)
        {
            StatusText.Text = "修改失败：" + ex.Message;
            // A failed round keeps the previous revision saveable.
            SaveButton.IsEnabled = _revised is not null;
        }
        finally
        {
            _running = false;
            SendButton.IsEnabled = true;
        }
        // The relay charges per round on the server; the refresh only updates the shown balance.
        _ = _billing.RefreshAsync(force: true);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_revised is null) return;
        switch (_tab)
        {
            case PromptTab.Risk: _set.Risk = _revised; break;
            case PromptTab.Monitor: _set.Monitor = _revised; break;
            default: _set.Analysis = _revised; break;
        }
        try
        {
            // All three sections are written, so the two untouched sections are stored as they
            // were.
            _prompts.SaveSet(_set.Id, _set.Analysis, _set.Risk, _set.Monitor);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
            or Microsoft.EntityFrameworkCore.DbUpdateException or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText.Text = "保存失败：" + ex.Message;
            return;
        }
        IsSaved = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
