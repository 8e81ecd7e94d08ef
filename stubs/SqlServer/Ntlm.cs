// The SQL Server stand-in for runs and tests here: the server side of an NTLM (SSPI, SPNEGO-wrapped or raw) sign-in, accepted as a plain sign-in stand-in.
using System.Text;

namespace SqlServerStandIn;

sealed class Ntlm
{
    static readonly byte[] Sig = Encoding.ASCII.GetBytes("NTLMSSP\0");
    static readonly byte[] NtlmOid = { 0x06, 0x0A, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A };
    bool spnego;

    static int Find(byte[] d) { for (int i = 0; i + Sig.Length <= d.Length; i++) if (d.AsSpan(i, Sig.Length).SequenceEqual(Sig)) return i; return -1; }
    static byte[] Der(int tag, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray(); var o = new List<byte> { (byte)tag };
        if (body.Length < 128) o.Add((byte)body.Length);
        else if (body.Length < 256) { o.Add(0x81); o.Add((byte)body.Length); }
        else { o.Add(0x82); o.Add((byte)(body.Length >> 8)); o.Add((byte)body.Length); }
        o.AddRange(body); return o.ToArray();
    }
    // NEGOTIATE in, CHALLENGE out (wrapped in a SPNEGO NegTokenResp when the client used SPNEGO)
    public byte[] Challenge(byte[] negotiate)
    {
        int at = Find(negotiate);
        if (at < 0 || negotiate.Length < at + 16 || negotiate[at + 8] != 1) return null;
        spnego = at > 0;
        uint flags = BitConverter.ToUInt32(negotiate, at + 12) | 0x00810000u;  // TARGET_INFO, TARGET_TYPE_DOMAIN
        if ((flags & 1) != 0) flags &= ~2u;                                     // UNICODE rather than OEM
        if ((flags & 0x80000) != 0) flags &= ~0x80u;                            // extended session security rather than LM_KEY
        flags &= ~0x3000u;                                                      // the domain/workstation-supplied bits are the client's
        var target = Encoding.Unicode.GetBytes("WORKGROUP");
        var info = new List<byte>();
        void Av(int id, byte[] v) { info.AddRange(BitConverter.GetBytes((ushort)id)); info.AddRange(BitConverter.GetBytes((ushort)v.Length)); info.AddRange(v); }
        // The target info always carries the fixed names WORKGROUP, LOCALHOST and localhost. A
        // Windows server would report its own domain and machine names here instead.
        Av(2, target); Av(1, Encoding.Unicode.GetBytes("LOCALHOST")); Av(4, Encoding.Unicode.GetBytes("localhost"));
        Av(3, Encoding.Unicode.GetBytes("localhost")); Av(7, BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc())); Av(0, Array.Empty<byte>());
        var m = new List<byte>(Sig); int payload = 56;
        m.AddRange(BitConverter.GetBytes(2));
        m.AddRange(BitConverter.GetBytes((ushort)target.Length)); m.AddRange(BitConverter.GetBytes((ushort)target.Length)); m.AddRange(BitConverter.GetBytes(payload));
        m.AddRange(BitConverter.GetBytes(flags));
        var challenge = new byte[8]; Random.Shared.NextBytes(challenge); m.AddRange(challenge);
        m.AddRange(new byte[8]);
        m.AddRange(BitConverter.GetBytes((ushort)info.Count)); m.AddRange(BitConverter.GetBytes((ushort)info.Count)); m.AddRange(BitConverter.GetBytes(payload + target.Length));
        m.AddRange(new byte[] { 6, 1, 0xB1, 0x1D, 0, 0, 0, 15 });
        m.AddRange(target); m.AddRange(info);
        var msg = m.ToArray();
        if (!spnego) return msg;
        return Der(0xA1, Der(0x30, Der(0xA0, new byte[] { 0x0A, 0x01, 0x01 }), Der(0xA1, NtlmOid), Der(0xA2, Der(0x04, msg))));
    }
    // AUTHENTICATE in: the user name it carries (nothing is checked)
    public string Authenticate(byte[] auth)
    {
        int at = Find(auth);
        if (at < 0 || auth.Length < at + 52 || auth[at + 8] != 3) return null;
        string Field(int o) { int len = BitConverter.ToUInt16(auth, at + o), off = BitConverter.ToInt32(auth, at + o + 4); return len == 0 || at + off + len > auth.Length ? "" : Encoding.Unicode.GetString(auth, at + off, len); }
        var domain = Field(28); var user = Field(36);
        return user.Length == 0 ? null : domain.Length > 0 ? domain + "\\" + user : user;
    }
}
