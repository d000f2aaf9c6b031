/*
 * Maps two flags, whether the source is the user's own and whether it is already subscribed, to
 * the button's visibility, text and hint. Being the user's own takes precedence, and the text is
 * the same in every case.
 */
namespace AiTrader.Services;

/// <summary>市场榜订阅按钮的纯显示规则。</summary>
public static class SubscribeButtonState
{
    public sealed record Result(bool IsVisible, string Text, string Hint);

    /// <summary>
    /// 规则：自己发布的信号源不能订阅自己（只显示固定文案方便辨认）；
    /// </summary>
    public static Result Evaluate(bool isOwn, bool isSubscribedToThis)
    {
        const string subscribeText = "订阅";
        if (isOwn)
            return new Result(false, subscribeText, "这是你自己发布的信号源，不能订阅自己");
        if (isSubscribedToThis)
            return new Result(false, subscribeText, "你已订阅该信号源");
        return new Result(true, subscribeText, "订阅该信号源");
    }
}
