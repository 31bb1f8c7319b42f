// Stand-in for Lextm.SharpSnmpLib.Security: USM key localisation (RFC 3414 A.2), HMAC-SHA1-96 / HMAC-SHA-256-192 (RFC 7860)
// and AES-128-CFB privacy (RFC 3826), written from the callers in 005 Integrations.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

public interface IAuthenticationProvider
{
    /// <summary>Bytes of the truncated MAC carried in msgAuthenticationParameters.</summary>
    int DigestLength { get; }
    /// <summary>The password localised to one engine.</summary>
    byte[] PasswordToKey(byte[] password, byte[] engineId);
    /// <summary>The MAC of a whole message whose MAC field holds zeros.</summary>
    OctetString ComputeHash(byte[] message, OctetString engineId);
}

public interface IPrivacyProvider
{
    IAuthenticationProvider AuthenticationProvider { get; }
    /// <summary>A fresh msgPrivacyParameters value for one outgoing message.</summary>
    byte[] Salt();
    byte[] Encrypt(byte[] plain, OctetString engineId, int engineBoots, int engineTime, byte[] salt);
    byte[] Decrypt(byte[] cipher, OctetString engineId, int engineBoots, int engineTime, byte[] salt);
}

public abstract class HashAuthenticationProvider : IAuthenticationProvider
{
    private readonly byte[] phrase;
    private readonly HashAlgorithmName algorithm;
    private readonly Dictionary<string, byte[]> keys = new();

    private protected HashAuthenticationProvider(OctetString phrase, HashAlgorithmName algorithm, int digestLength)
    {
        this.phrase = phrase.GetRaw();
        if (this.phrase.Length == 0) throw new ArgumentException("password is empty");
        this.algorithm = algorithm; DigestLength = digestLength;
    }

    public int DigestLength { get; }

    public byte[] PasswordToKey(byte[] password, byte[] engineId)
    {
        using var hash = IncrementalHash.CreateHash(algorithm);
        // Ku: the digest of 1 MiB of the password repeated.
        var block = new byte[64];
        for (long done = 0, index = 0; done < 1048576; done += 64)
        {
            for (var i = 0; i < 64; i++) block[i] = password[index++ % password.Length];
            hash.AppendData(block);
        }
        var ku = hash.GetHashAndReset();
        hash.AppendData(ku); hash.AppendData(engineId); hash.AppendData(ku);
        return hash.GetHashAndReset();
    }

    public OctetString ComputeHash(byte[] message, OctetString engineId)
    {
        var key = Key(engineId);
        using var mac = IncrementalHash.CreateHMAC(algorithm, key);
        mac.AppendData(message);
        return new OctetString(mac.GetHashAndReset()[..DigestLength]);
    }

    private byte[] Key(OctetString engineId)
    {
        var id = engineId.GetRaw();
        lock (keys)
        {
            var name = Convert.ToHexString(id);
            if (!keys.TryGetValue(name, out var key)) keys[name] = key = PasswordToKey(phrase, id);
            return key;
        }
    }
}

public sealed class SHA1AuthenticationProvider : HashAuthenticationProvider
{
    public SHA1AuthenticationProvider(OctetString phrase) : base(phrase, HashAlgorithmName.SHA1, 12) { }
}

public sealed class SHA256AuthenticationProvider : HashAuthenticationProvider
{
    public SHA256AuthenticationProvider(OctetString phrase) : base(phrase, HashAlgorithmName.SHA256, 24) { }
}

public sealed class AESPrivacyProvider : IPrivacyProvider
{
    private readonly byte[] phrase;
    private readonly Dictionary<string, byte[]> keys = new();

    public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
    {
        this.phrase = phrase.GetRaw();
        if (this.phrase.Length == 0) throw new ArgumentException("password is empty");
        AuthenticationProvider = auth;
    }

    public IAuthenticationProvider AuthenticationProvider { get; }

    public byte[] Salt() => RandomNumberGenerator.GetBytes(8);

    public byte[] Encrypt(byte[] plain, OctetString engineId, int engineBoots, int engineTime, byte[] salt)
        => Cfb(plain, engineId, engineBoots, engineTime, salt, true);

    public byte[] Decrypt(byte[] cipher, OctetString engineId, int engineBoots, int engineTime, byte[] salt)
        => Cfb(cipher, engineId, engineBoots, engineTime, salt, false);

    /// <summary>AES-128 in 128-bit CFB: key = the first 16 bytes of the privacy password localised with the
    /// authentication hash, IV = engine boots, engine time and the 8-byte salt.</summary>
    private byte[] Cfb(byte[] input, OctetString engineId, int boots, int time, byte[] salt, bool encrypt)
    {
        if (salt.Length != 8) throw new InvalidDataException("privacy parameters invalid");
        using var aes = Aes.Create();
        aes.Key = Key(engineId);
        var feedback = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(feedback, boots);
        BinaryPrimitives.WriteInt32BigEndian(feedback.AsSpan(4), time);
        salt.CopyTo(feedback, 8);
        var output = new byte[input.Length];
        for (var offset = 0; offset < input.Length; offset += 16)
        {
            var stream = aes.EncryptEcb(feedback, PaddingMode.None);
            var count = Math.Min(16, input.Length - offset);
            for (var i = 0; i < count; i++) output[offset + i] = (byte)(input[offset + i] ^ stream[i]);
            if (count == 16) feedback = (encrypt ? output : input).AsSpan(offset, 16).ToArray();
        }
        return output;
    }

    /// <summary>Localised once per engine, as the authentication key is.</summary>
    private byte[] Key(OctetString engineId)
    {
        var id = engineId.GetRaw();
        lock (keys)
        {
            var name = Convert.ToHexString(id);
            if (!keys.TryGetValue(name, out var key)) keys[name] = key = AuthenticationProvider.PasswordToKey(phrase, id)[..16];
            return key;
        }
    }
}

public sealed class UserRegistry
{
    private readonly Dictionary<string, IPrivacyProvider> users = new();

    public UserRegistry Add(OctetString userName, IPrivacyProvider privacy)
    {
        users[Convert.ToHexString(userName.GetRaw())] = privacy;
        return this;
    }

    internal IPrivacyProvider? Find(OctetString userName) => users.GetValueOrDefault(Convert.ToHexString(userName.GetRaw()));
}
