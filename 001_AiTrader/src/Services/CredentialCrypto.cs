namespace AiTrader.Services;

/// <summary>本设备凭据的加解密，启动时创建并交给 AuthApiClient。</summary>
public sealed class CredentialCrypto
{
}
