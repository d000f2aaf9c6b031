namespace AiTrader.Services;

/// <summary>本设备凭据，启动时创建并交给 AuthApiClient；加解密由 CredentialProtector 完成。</summary>
public sealed class CredentialCrypto
{
}
