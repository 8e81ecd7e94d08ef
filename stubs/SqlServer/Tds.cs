// The SQL Server stand-in for runs and tests here: one TDS 7.4 client connection (PRELOGIN, LOGIN7, SSPI, batches, RPC, TM, ATTENTION).
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

sealed class TdsConnection
{
    readonly Socket sock; readonly NetworkStream ns; readonly string dir;
    Session s; int packetSize = 4096; long tranId; byte pid;
    string user = "", db = "master"; Ntlm ntlm; bool closing;
    public TdsConnection(Socket sock, string dir) { this.sock = sock; ns = new NetworkStream(sock); this.dir = dir; }

    public void Run()
    {
        var inbox = new System.Collections.Concurrent.BlockingCollection<(int, int, byte[])>();
        new Thread(() =>
        {
            try { while (true) { var m = Read(); inbox.Add(m); if (m.Item3 == null) return; if (m.Item1 == 6) { Session.Log("attention"); s?.Interrupt(); } } }
            catch { inbox.Add((0, 0, null)); }
        }) { IsBackground = true }.Start();
        try
        {
            while (true)
            {
                var (type, status, data) = inbox.Take();
                if (data == null) return;
                try { Handle(type, status, data); }
                catch (Exception e) when (e is not (IOException or SocketException or ObjectDisposedException))
                {
                    Console.Error.WriteLine("request error: " + e);
                    var w = new TokenWriter(); w.Message(true, e is SqlError se ? se.Number : 50000, 16, e.Message); w.Done(0xFD, 2, 0, 0); Send(w);
                }
                if (closing) return;
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine("connection error: " + e); }
        finally { s?.Dispose(); try { sock.Close(); } catch { } }
    }
    void Handle(int type, int status, byte[] data)
    {
        switch (type)
        {
            case 0x12: Prelogin(); break;
            case 0x10: Login7(data); break;
            case 0x11: Sspi(data); break;
            case 0x01: Batch(status, data); break;
            case 0x03: Rpc(status, data); break;
            case 0x0E: Tm(status, data); break;
            case 0x06: { var w = new TokenWriter(); w.Done(0xFD, 0x20, 0, 0); Send(w); break; }
            default: throw new SqlError(50000, $"Unsupported TDS packet type 0x{type:X2}.");
        }
    }

    (int, int, byte[]) Read()
    {
        var ms = new MemoryStream(); var h = new byte[8]; int type = -1, status = 0;
        while (true)
        {
            if (!Fill(h, 8)) return (0, 0, null);
            int len = h[2] << 8 | h[3];
            if (type < 0) { type = h[0]; status = h[1]; }
            var b = new byte[Math.Max(0, len - 8)];
            if (!Fill(b, b.Length)) return (0, 0, null);
            ms.Write(b);
            if ((h[1] & 1) != 0) return (type, status, ms.ToArray());
        }
    }
    bool Fill(byte[] b, int n)
    {
        int o = 0;
        while (o < n) { int r = ns.Read(b, o, n - o); if (r <= 0) return false; o += r; }
        return true;
    }
    void Send(TokenWriter w, int type = 4) => Send(w.ToArray(), type);
    void Send(byte[] payload, int type = 4)
    {
        int max = packetSize - 8, off = 0; var outp = new MemoryStream();
        do
        {
            int n = Math.Min(max, payload.Length - off); bool last = off + n >= payload.Length;
            outp.WriteByte((byte)type); outp.WriteByte((byte)(last ? 1 : 0)); outp.WriteByte((byte)((n + 8) >> 8)); outp.WriteByte((byte)(n + 8));
            outp.WriteByte(0); outp.WriteByte(51); outp.WriteByte(pid++); outp.WriteByte(0);
            outp.Write(payload, off, n); off += n;
        } while (off < payload.Length);
        var a = outp.ToArray(); ns.Write(a, 0, a.Length);
    }

    /// <summary>
    /// Answers every PRELOGIN with the same fixed options and never reads the client's; encryption
    /// is reported as not supported, so no TLS handshake follows, whereas a real SQL Server offers
    /// encryption.
    /// </summary>
    void Prelogin()
    {
        // VERSION 11.0, ENCRYPTION NOT_SUP, INSTOPT, THREADID, MARS off
        var opts = new (int id, byte[] v)[] { (0, new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }) };
        var head = new MemoryStream(); var body = new MemoryStream(); int hl = opts.Length * 5 + 1;
        foreach (var (id, v) in opts)
        {
            int o = hl + (int)body.Length;
            head.WriteByte((byte)id); head.WriteByte((byte)(o >> 8)); head.WriteByte((byte)o); head.WriteByte((byte)(v.Length >> 8)); head.WriteByte((byte)v.Length);
            body.Write(v);
        }
        head.WriteByte(0xFF); head.Write(body.ToArray()); Send(head.ToArray());
    }

    static int U16(byte[] d, int o) => d[o] | d[o + 1] << 8;
    /// <summary>
    /// No password is read or checked, so a SQL login succeeds whenever a session opens for the
    /// user and database, while SQL Server rejects a wrong password.
    /// </summary>
    bool Login7(byte[] d)
    {
        string Str(int i) { int off = U16(d, 36 + i * 4), len = U16(d, 38 + i * 4); return len == 0 ? "" : Encoding.Unicode.GetString(d, off, len * 2); }
        int req = BitConverter.ToInt32(d, 8);
        user = Str(1); var dbName = Str(8); if (dbName.Length > 0) { db = dbName; dbGiven = true; }
        reqPacket = req is >= 512 and <= 32767 ? req : 4096;
        bool integrated = (d[25] & 0x80) != 0;
        int ibSspi = U16(d, 78), cbSspi = U16(d, 80);
        Session.Log($"login7 user='{user}' db='{db}' integrated={integrated} sspi={cbSspi} " + (cbSspi > 0 ? Convert.ToHexString(d, ibSspi, Math.Min(cbSspi, 48)) : ""));
        if (integrated && cbSspi > 0)
        {
            ntlm = new Ntlm();
            var challenge = ntlm.Challenge(d.AsSpan(ibSspi, cbSspi).ToArray());
            if (challenge != null)
            {
                var w = new TokenWriter(); w.B(0xED); w.U16(challenge.Length); w.Bytes(challenge); Send(w);
                return true;
            }
        }
        if (integrated) user = Environment.UserName;
        return FinishLogin();
    }
    bool dbGiven; int reqPacket = 4096;
    bool Sspi(byte[] d)
    {
        var name = ntlm?.Authenticate(d);
        if (name != null) user = name;
        return FinishLogin();
    }
    bool FinishLogin()
    {
        var w = new TokenWriter();
        if (!dbGiven) db = Session.DefaultDb(dir, user);
        try { s = new Session(dir, db, user); }
        catch (Exception e)
        {
            w.Message(true, e is SqlError se ? se.Number : 4060, 11, e.Message); w.Message(true, 18456, 14, $"Login failed for user '{user}'."); w.Done(0xFD, 2, 0, 0);
            Send(w); closing = true; return false;
        }
        w.EnvChange(1, TokenWriter.BV(s.Database), TokenWriter.BV("master"));
        w.Message(false, 5701, 0, $"Changed database context to '{s.Database}'.");
        w.EnvChange(7, new byte[] { 5 }.Concat(TokenWriter.Collation).ToArray(), new byte[] { 0 });
        w.EnvChange(2, TokenWriter.BV("us_english"), new byte[] { 0 });
        // LOGINACK always reports TDS 7.4 and one fixed server version, whatever TDS version the
        // client asked for, whereas SQL Server answers with the version it agrees to.
        var ack = new TokenWriter(); ack.B(1); ack.B(0x74); ack.B(0); ack.B(0); ack.B(4); ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
        var a = ack.ToArray(); w.B(0xAD); w.U16(a.Length); w.Bytes(a);
        w.EnvChange(4, TokenWriter.BV(reqPacket.ToString()), TokenWriter.BV("4096"));
        w.Done(0xFD, 0, 0, 0);
        Send(w); packetSize = reqPacket;
        return true;
    }

    // RESETCONNECTION (0x08) and RESETCONNECTION_SKIPTRAN (0x10) ride on the first packet of a request
    void Reset(int status, TokenWriter w)
    {
        if ((status & 0x18) == 0) return;
        var before = s.Database;
        bool hadTran = s.InTransaction;
        s.Reset((status & 0x10) != 0);
        if (hadTran && !s.InTransaction) w.EnvChange(10, new byte[] { 0 }, new byte[] { 8 }.Concat(BitConverter.GetBytes(tranId)).ToArray());
        if (!before.Equals(s.Database)) w.EnvChange(1, TokenWriter.BV(s.Database), TokenWriter.BV(before));
        w.EnvChange(18, new byte[] { 0 }, new byte[] { 0 });
    }
    static int SkipHeaders(byte[] d) => d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;

    void Batch(int status, byte[] d)
    {
        var w = new TokenWriter(); Reset(status, w);
        int o = SkipHeaders(d);
        s.ExecBatch(Encoding.Unicode.GetString(d, o, d.Length - o), new(StringComparer.OrdinalIgnoreCase), w, false);
        Send(w);
    }

    static readonly string[] procIds = { "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
        "sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute",
        "sp_prepexec", "sp_prepexecrpc", "sp_unprepare" };
    void Rpc(int status, byte[] d)
    {
        var w = new TokenWriter(); Reset(status, w);
        int p = SkipHeaders(d);
        while (p < d.Length)
        {
            string name; int nl = U16(d, p); p += 2;
            if (nl == 0xFFFF) { int id = U16(d, p); p += 2; name = id < procIds.Length ? procIds[id] : "proc" + id; }
            else { name = Encoding.Unicode.GetString(d, p, nl * 2); p += nl * 2; }
            // The RPC option flags, such as recompile or no-metadata, are skipped and have no
            // effect here, though SQL Server honours them.
            p += 2; // option flags
            var args = new List<(string name, Var v)>();
            while (p < d.Length && d[p] != 0xFF && d[p] != 0xFE && d[p] != 0x80)
            {
                // Each parameter's status byte, which in TDS marks output parameters, is
                // discarded, so ExecRpc never learns which parameters the client flagged as
                // output.
                int pl = d[p++]; var pn = Encoding.Unicode.GetString(d, p, pl * 2); p += pl * 2; p++; // status
                args.Add((pn, ReadParam(d, ref p)));
            }
            if (p < d.Length) p++;
            bool ok = s.ExecRpc(name, args, w);
            // After a successful call the RETURNSTATUS token always carries 0, not a value
            // produced by the procedure as SQL Server would send.
            if (ok) { w.B(0x79); w.I32(0); }
            w.Done(0xFE, (ok ? 0 : 2) | (p < d.Length ? 1 : 0), 0xE0, 0);
        }
        Send(w);
    }

    void Tm(int status, byte[] d)
    {
        var w = new TokenWriter(); Reset(status, w);
        int p = SkipHeaders(d); int req = U16(d, p); p += 2;
        byte[] Desc() => new byte[] { 8 }.Concat(BitConverter.GetBytes(tranId)).ToArray();
        try
        {
            // Only begin (5), commit (7) and rollback (8) are acted on; any other request, such as
            // save-transaction, gets a plain DONE and changes nothing, unlike SQL Server.
            switch (req)
            {
                case 5: s.Begin(); tranId++; w.EnvChange(8, Desc(), new byte[] { 0 }); break;
                case 7: case 8:
                    {
                        if (req == 7) s.Commit(); else s.Rollback();
                        w.EnvChange(req == 7 ? 9 : 10, new byte[] { 0 }, Desc());
                        int nameLen = p < d.Length ? d[p] : 0; int fp = p + 1 + nameLen * 2;
                        if (fp < d.Length && (d[fp] & 1) != 0) { s.Begin(); tranId++; w.EnvChange(8, Desc(), new byte[] { 0 }); }
                        break;
                    }
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception e) { w.Message(true, e is SqlError se ? se.Number : 50000, 16, e.Message); w.Done(0xFD, 2, 0, 0); }
        Send(w);
    }

    // ---------- RPC parameter values into their SQLite form ----------
    static readonly DateTime Base1900 = new(1900, 1, 1);
    static Var ReadParam(byte[] d, ref int pp)
    {
        int p = pp; var r = ReadP(); pp = p; return r;
        Var ReadP()  // a local function, so the helpers below can move p
        {
        int t = d[p++];
        long Le(int o, int n) { long v = 0; for (int i = n - 1; i >= 0; i--) v = v << 8 | d[o + i]; return v; }
        long Int(int o, int n) { long v = Le(o, n); int sh = 64 - n * 8; return n == 8 ? v : n == 1 ? v : v << sh >> sh; }
        object Fixed(int type, int o, int n, int prec, int scale, out SqlType st)
        {
            switch (type)
            {
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                    st = n switch { 1 => new SqlType(K.TinyInt), 2 => new SqlType(K.SmallInt), 8 => SqlType.BigInt, _ => SqlType.Int };
                    return Int(o, n);
                case 0x32: case 0x68: st = SqlType.Bit; return d[o] != 0 ? 1L : 0L;
                case 0x3B: case 0x3E: case 0x6D:
                    st = n == 4 ? new SqlType(K.Real) : SqlType.Float;
                    return n == 4 ? (double)BitConverter.ToSingle(d, o) : BitConverter.ToDouble(d, o);
                case 0x3C: case 0x7A: case 0x6E:
                    st = new SqlType(K.Money);
                    return (n == 4 ? Int(o, 4) : (Int(o, 4) << 32 | Le(o + 4, 4))) / 10000.0;
                case 0x3D: case 0x3A: case 0x6F:
                    st = SqlType.DateTime;
                    return SqlType.FmtDate(n == 4 ? Base1900.AddDays(Le(o, 2)).AddMinutes(Le(o + 2, 2))
                                                  : Base1900.AddDays(Int(o, 4)).AddTicks((long)Math.Round(Le(o + 4, 4) * (TimeSpan.TicksPerSecond / 300.0))));
                case 0x24: st = SqlType.Guid; return new Guid(d.AsSpan(o, 16)).ToString().ToUpperInvariant();
                case 0x6A: case 0x6C:
                    {
                        st = new SqlType(K.Decimal, 0, prec, scale);
                        var mag = new BigInteger(d.AsSpan(o + 1, n - 1), isUnsigned: true);
                        if (d[o] == 0) mag = -mag;
                        if (scale == 0 && mag >= long.MinValue && mag <= long.MaxValue) return (long)mag;
                        return (double)((decimal)mag / (decimal)Math.Pow(10, scale));
                    }
                case 0x28: st = new SqlType(K.Date); return SqlType.FmtDate(DateTime.MinValue.AddDays(Le(o, 3)));
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        var time = TimeSpan.FromTicks((long)(Le(o, tl) * Math.Pow(10, 7 - scale)));
                        if (type == 0x29) { st = new SqlType(K.Time); return SqlType.FmtDate(Base1900 + time); }
                        var dt = DateTime.MinValue.AddDays(Le(o + tl, 3)) + time;
                        if (type == 0x2B) dt = dt.AddMinutes(Int(o + tl + 3, 2));
                        st = SqlType.DateTime; return SqlType.FmtDate(dt);
                    }
            }
            throw new SqlError(50000, $"Unsupported parameter type 0x{type:X2}.");
        }
        byte[] Plp(ref int q)
        {
            ulong total = (ulong)Le(q, 8); q += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true) { int cl = (int)Le(q, 4); q += 4; if (cl == 0) break; ms.Write(d, q, cl); q += cl; }
            return ms.ToArray();
        }
        switch (t)
        {
            case 0x1F: return new Var(SqlType.Int, null);
            case 0x30: case 0x32: return FixedV(1);
            case 0x34: return FixedV(2);
            case 0x38: case 0x3A: case 0x3B: case 0x7A: return FixedV(4);
            case 0x7F: case 0x3D: case 0x3E: case 0x3C: return FixedV(8);
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                {
                    int max = d[p++]; int n = d[p++]; SqlType st;
                    if (n == 0) return new Var(t switch
                    {
                        0x26 => max switch { 1 => new SqlType(K.TinyInt), 2 => new SqlType(K.SmallInt), 8 => SqlType.BigInt, _ => SqlType.Int },
                        0x68 => SqlType.Bit, 0x6D => max == 4 ? new SqlType(K.Real) : SqlType.Float, 0x6E => new SqlType(K.Money),
                        0x6F => SqlType.DateTime, _ => SqlType.Guid
                    }, null);
                    var v = Fixed(t, p, n, 0, 0, out st); p += n; return new Var(st, v);
                }
            case 0x6A: case 0x6C:
                {
                    p++; int prec = d[p++], scale = d[p++]; int n = d[p++];
                    if (n == 0) return new Var(new SqlType(K.Decimal, 0, prec, scale), null);
                    var v = Fixed(t, p, n, prec, scale, out var st); p += n; return new Var(st, v);
                }
            case 0x28: case 0x29: case 0x2A: case 0x2B:
                {
                    int scale = t == 0x28 ? 0 : d[p++]; int n = d[p++];
                    if (n == 0) return new Var(t == 0x28 ? new SqlType(K.Date) : SqlType.DateTime, null);
                    var v = Fixed(t, p, n, 0, scale, out var st); p += n; return new Var(st, v);
                }
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    int max = U16(d, p); p += 2;
                    bool chars = t is 0xA7 or 0xAF or 0xE7 or 0xEF, uni = t is 0xE7 or 0xEF;
                    // The five collation bytes are skipped, and narrow text is decoded below as
                    // Latin-1 whatever code page that collation names, whereas SQL Server uses the
                    // collation's code page.
                    if (chars) p += 5;
                    byte[] raw;
                    if (max == 0xFFFF) raw = Plp(ref p);
                    else { int n = U16(d, p); p += 2; raw = n == 0xFFFF ? null : d.AsSpan(p, n).ToArray(); if (raw != null) p += n; }
                    var st = new SqlType(uni ? K.NVarChar : chars ? K.VarChar : K.VarBinary, max == 0xFFFF ? -1 : uni ? max / 2 : max);
                    object v = raw == null ? null : uni ? Encoding.Unicode.GetString(raw) : chars ? Encoding.Latin1.GetString(raw) : raw;
                    return new Var(st, v);
                }
            case 0x23: case 0x63: case 0x22:
                {
                    p += 4; if (t != 0x22) p += 5;
                    int n = (int)Le(p, 4); p += 4;
                    byte[] raw = n == -1 ? null : d.AsSpan(p, n).ToArray(); if (raw != null) p += n;
                    var st = new SqlType(t == 0x63 ? K.NText : t == 0x23 ? K.Text : K.Image, -1);
                    return new Var(st, raw == null ? null : t == 0x63 ? Encoding.Unicode.GetString(raw) : t == 0x23 ? Encoding.Latin1.GetString(raw) : raw);
                }
            case 0xF1:
                {
                    if (d[p++] != 0) { p += 1 + d[p] * 2; p += 1 + d[p] * 2; p += 2 + U16(d, p) * 2; }
                    var raw = Plp(ref p);
                    return new Var(new SqlType(K.NText, -1), raw == null ? null : Encoding.Unicode.GetString(raw));
                }
        }
        throw new SqlError(50000, $"Unsupported parameter type 0x{t:X2}.");
        Var FixedV(int n) { var v = Fixed(t, p, n, 0, 0, out var st); p += n; return new Var(st, v); }
        }
    }
}
