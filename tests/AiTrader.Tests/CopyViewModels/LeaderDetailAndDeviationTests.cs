using AiTrader.Services;
using AiTrader.ViewModels;

namespace AiTrader.Tests.CopyViewModels;

public sealed class LeaderDetailAndDeviationTests
{
    [Fact]
    public void DeviationConfirm_LivePriceIsJudgedAgainstTheSymbolLimit_AndTheCountdownDeclines()
    {
        // Leader bought at 2350.00; here the order would fill at 2351.20 (120 points off, limit 50).
        var vm = new DeviationConfirmViewModel(
            new DeviationConfirmContext("Alpha", "XAUUSD", "BUY", 2350.00, 2351.20, 0.3, 0.01, 50), 3);
        Assert.Equal("-1.20 / -120 pt", vm.DeviationText);
        Assert.Null(vm.LiveMidText);

        vm.UpdatePrice(2350.40);
        Assert.True(vm.IsLiveWithinLimit);
        Assert.Equal("2350.40 (+0.40 / +40 pt)", vm.LiveMidText);
        vm.UpdatePrice(2350.60);
        Assert.False(vm.IsLiveWithinLimit);
        // A broken quote leaves the last live price in place.
        vm.UpdatePrice(double.NaN);
        Assert.Equal("2350.60 (+0.60 / +60 pt)", vm.LiveMidText);

        // Unanswered until the countdown runs out: the dialog declines on the last tick.
        Assert.Equal([false, false, true], new[] { vm.Tick(), vm.Tick(), vm.Tick() });
    }

    [Fact]
    public async Task LeaderDetail_PagesOrdersByCursor_AndDropsPagesOfAReplacedList()
    {
        var detail = new CopyLeaderDetailViewModel(new CopyLeaderCardViewModel(new CopyLeaderCardDto { ShareCode = "A1" }));
        var requests = new List<string?>();
        var pending = new TaskCompletionSource<CopyLeaderOrdersPageDto?>();
        detail.ConfigureOrderLoading((_, _, cursor, _) => { requests.Add(cursor); return pending.Task; }, () => true);

        var version = detail.OrderVersion;
        detail.BeginLoad();
        detail.Apply(new CopyLeaderDetailDto
        {
            Orders = [new CopyPositionDto { Ticket = 1 }], NextOrderCursor = "c1",
        }, version);
        Assert.Equal([1L], detail.Orders.Select(o => o.Ticket));

        // Next page by cursor.
        var load = detail.LoadMoreOrdersAsync();
        pending.SetResult(new CopyLeaderOrdersPageDto { Orders = [new CopyPositionDto { Ticket = 2 }], NextCursor = null });
        await load;
        Assert.Equal(["c1"], requests);
        Assert.Equal([1L, 2L], detail.Orders.Select(o => o.Ticket));
        Assert.False(detail.HasMoreOrders);
        await detail.LoadMoreOrdersAsync();
        Assert.Single(requests);

        // A detail response tagged with an older order list keeps the orders shown; a page that
        // arrives after the list was replaced is dropped.
        detail.Apply(new CopyLeaderDetailDto { Orders = [new CopyPositionDto { Ticket = 9 }] }, version);
        Assert.Equal([1L, 2L], detail.Orders.Select(o => o.Ticket));
        detail.Apply(new CopyLeaderDetailDto { Orders = [new CopyPositionDto { Ticket = 3 }], NextOrderCursor = "c3" },
            detail.OrderVersion);
        pending = new TaskCompletionSource<CopyLeaderOrdersPageDto?>();
        load = detail.LoadMoreOrdersAsync();
        detail.Apply(new CopyLeaderDetailDto { Orders = [new CopyPositionDto { Ticket = 4 }], NextOrderCursor = "c4" },
            detail.OrderVersion);
        pending.SetResult(new CopyLeaderOrdersPageDto { Orders = [new CopyPositionDto { Ticket = 5 }] });
        await load;
        Assert.Equal([4L], detail.Orders.Select(o => o.Ticket));
        Assert.True(detail.HasMoreOrders);
    }
}
