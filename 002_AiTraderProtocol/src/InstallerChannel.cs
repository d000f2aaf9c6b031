/*
 * Builds and parses a fixed 128-byte ASCII trailer that holds an installer version and an optional
 * six-digit invite code. Read takes the trailer from the end of a seekable stream.
 * ValidateUnsignedExecutable rejects PE files that carry a signature.
 */
using System.Text;

namespace AiTrader.Protocol;

/// <summary>安装包尾部渠道信息的写入、读取与校验。</summary>
public static class InstallerChannel
{
    public const int TrailerSize = 128;
    public const string Prefix = "AITRADER_CHANNEL_V1|";
    public const string Suffix = "|END_AITRADER_CHANNEL";

    public static bool IsInviteCode(string? code) => code?.Length == 6 && code.All(c => c is >= '0' and <= '9');

    public static byte[] Encode(string version, string? inviteCode)
    {
        if (!Version.TryParse(version, out _) || version.Length > 32)
            throw new InvalidDataException("安装包版本无效");
        if (inviteCode is not null && !IsInviteCode(inviteCode))
            throw new InvalidDataException("邀请码必须是 6 位数字");
        // The layout is a 20-byte prefix, the version padded to 32, a bar, the code or six dashes,
        // 48 spaces and a 21-byte suffix: 20+32+1+6+48+21 = 128, which matches TrailerSize.
        var text = Prefix + version.PadRight(32) + "|" + (inviteCode ?? "------") + new string(' ', 48) + Suffix;
        return Encoding.ASCII.GetBytes(text);
    }

    public static (string Version, string? InviteType) Read(Stream stream)
    {
        if (stream.Length < TrailerSize) throw new InvalidDataException("安装包缺少渠道格式标识");
        stream.Seek(-TrailerSize, SeekOrigin.End);
        var raw = new byte[TrailerSize];
        stream.ReadExactly(raw);
        var inviteType = Encoding.ASCII.GetString(raw);
        if (!inviteType.StartsWith(Prefix, StringComparison.Ordinal)
            || !inviteType.EndsWith(Suffix, StringComparison.Ordinal)) throw new InvalidDataException("请上传支持渠道写入的基础安装包");
        // These offsets follow the Encode layout: the version sits at 20–51, the invite at 53–58
        // and the reserved spaces at 59–106.
        var version = inviteType.Substring(20, 32).TrimEnd();
        var invite = inviteType.Substring(53, 6);
        var reserved = inviteType.Substring(59, 48);
        if (reserved.Any(c => c != ' ')) throw new InvalidDataException("测试安装包不能用于正式发布");
        var validInvite = invite == "------" || IsInviteCode(invite);
        if (!Version.TryParse(version, out _) || !validInvite)
            throw new InvalidDataException("安装包渠道信息损坏");
        // Six dashes mean there is no invite code, so null is returned.
        return (version, invite == "------" ? null : invite);
    }

    public static void ValidateUnsignedExecutable(Stream stream)
    {
        // leaveOpen keeps the caller's stream open after the reader is disposed.
        using var reader = new BinaryReader(stream, Encoding.ASCII, true);
        stream.Position = 0;
        if (reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("文件不是 Windows 安装程序");
        stream.Position = 60;
        var peOffset = reader.ReadInt32();
        // The upper bound keeps the header reads that follow inside the file.
        if (peOffset < 0x40 || peOffset > stream.Length - 280) throw new InvalidDataException("安装包 PE 格式错误");
        stream.Position = peOffset;
        if (reader.ReadUInt32() != 0x00004550) throw new InvalidDataException("安装包 PE 格式错误");
        stream.Position = peOffset + 24;
        var magic = reader.ReadUInt16();
        // PE32 and PE32+ optional headers start their data directories 96 or 112 bytes in. The
        // security directory is the fifth entry, 32 bytes further on.
        var optionalSize = magic switch { 0x10B => 96, 0x20B => 112, _ => throw new InvalidDataException("安装包 PE 格式错误") };
        var securityDirectory = peOffset + 24 + optionalSize + 32;
        stream.Position = securityDirectory;
        // An unsigned file has both the address and the size of its security directory set to
        // zero.
        if (reader.ReadUInt32() != 0 || reader.ReadUInt32() != 0)
            throw new InvalidDataException("当前渠道格式仅支持未签名基础包，请勿上传已签名 EXE");
    }
}
