namespace AiTrader.Models;

/// <summary>
/// 需要同步上传到服务器的本地记录（分析 run / 开仓 / 平仓）。同步确认后置 Uploaded = true，
/// 之后任何修改再把它置回 false 以便重传。
/// </summary>
public interface IUploadable
{
    bool Uploaded { get; set; }
}
