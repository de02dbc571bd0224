/*
 * Picks a download client from the settings and reads .torrent and magnet metadata. Create reads
 * DlKind, with null meaning auto. qBittorrent and Transmission clients are built against DlBase
 * with default ports 8080 and 9091. Under auto, a QNAP NAS gets Download Station and any other NAS
 * gets no client. ParseTorrent runs the recursive bencode decoder, which records the byte span of
 * the top-level info value so the SHA-1 info hash covers the original bytes, then builds the file
 * list from the decoded tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NASBar {

/// <summary>Izbira prenosnega programa in delo z .torrent/magnet datotekami.</summary>
public static class TorrentClients {
    public const string Auto = "auto";
    public const string None = "none";
    public const string QBittorrent = "qbittorrent";
    public const string Transmission = "transmission";
    public static readonly string[] Kinds = { Auto, QBittorrent, Transmission, None };

    public static string Label(string k) {
        switch (k) {
            case QBittorrent: return "qBittorrent";
            case Transmission: return "Transmission";
            case None: return Loc.L("Brez prenosov");
            // Covers Auto as well as null or any unrecognised kind.
            default: return Loc.L("Samodejno (Download Station)");
        }
    }

    /// <summary>
    /// Ustvari klienta ali null. Samodejno: na QNAP-u Download Station, sicer null.
    /// qBittorrent (8080) in Transmission (9091) le ob izrecni izbiri.
    /// </summary>
    public static ITorrentClient Create(Settings s) {
        // A DlKind matching no constant also falls through to the auto branch below.
        string k = s.DlKind ?? Auto;
        if (k == None) return null;
        if (k == QBittorrent) return new QBittorrentClient(DlBase(s, 8080), s.DlUser, s.DlPassword);
        if (k == Transmission) return new TransmissionClient(DlBase(s, 9091), s.DlUser, s.DlPassword);
        // auto
        if (s.Kind == NasKinds.Qnap) {
            // Download Station uses the main NAS address and credentials, not the Dl* settings.
            return new QnapDownloadStation(s.LocalBase, s.User, s.Password);
        }
        // Brez QNAP-a ne poskušamo naključnih vrat (8080/9091). Explicitni izbirnik
        // še vedno omogoča qBittorrent na 8080 ali Transmission na 9091.
        return null;
    }

    /// <summary>Naslov iz "Nastavitve prenosov": npr. "192.168.1.10:8080" ali "http://host:8080".</summary>
    public static string DlBase(Settings s, int port) {
        string u = (s.DlUrl ?? string.Empty).Trim();
        if (u.Length == 0) return "http://" + (s.LocalHost ?? string.Empty).Trim() + ":" + port;
        if (!u.Contains("://")) u = "http://" + u;
        return u.TrimEnd('/');
    }

    /// <summary>
    /// Razčleni .torrent bencode: infoHash (SHA-1), ime in datoteke (za bogat pogovor z izbiro datotek).
    /// </summary>
    public static void ParseTorrent(byte[] data, out string infoHash, out string name,
                    out List<TorrentFile> files) {
        infoHash = null; name = null;
        files = new List<TorrentFile>();
        int p = 0, infoStart = -1, infoEnd = -1;
        object root = Bdecode(data, ref p, 0, ref infoStart, ref infoEnd);
        // infoStart stays -1 when the top-level dictionary has no info key, leaving infoHash null.
        if (infoStart >= 0) {
            using (SHA1 sha = SHA1.Create()) {
                // Forty lower-case hex characters without dashes, the same form HashFromMagnet
                // returns.
                infoHash = BitConverter.ToString(sha.ComputeHash(data, infoStart, infoEnd - infoStart))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }
        Dictionary<string, object> d = root as Dictionary<string, object>;
        Dictionary<string, object> info = (d != null && d.ContainsKey("info")) ? d["info"] as Dictionary<string, object> : null;
        if (info == null) return;
        name = BStr(info, "name");
        List<object> lst = info.ContainsKey("files") ? info["files"] as List<object> : null;
        // A single-file torrent yields one entry, index 0, named after the torrent with its
        // top-level length.
        if (lst == null) {
            files.Add(new TorrentFile { Index = 0, Name = name,
                Size = info.ContainsKey("length") ? Convert.ToDouble(info["length"]) : 0 });
        } else {
            int i = 0;
            foreach (var f in lst) {
                var fd = f as Dictionary<string, object>;
                // Skipped entries consume no index, so Index counts only dictionary entries.
                if (fd == null) continue;
                var pp = fd.ContainsKey("path") ? fd["path"] as List<object> : null;
                string fn = pp == null ? "?" : string.Join("/", pp.Select(x => x is byte[]
                    ? Encoding.UTF8.GetString((byte[])x) : Convert.ToString(x)));
                // Multi-file names become "name/dir/file", or just the path when the torrent has
                // no name.
                files.Add(new TorrentFile { Index = i++, Name = (name != null ? name + "/" : string.Empty) + fn,
                    Size = fd.ContainsKey("length") ? Convert.ToDouble(fd["length"]) : 0 });
            }
        }
    }

    static string BStr(Dictionary<string, object> d, string k) {
        object v; return d.TryGetValue(k, out v) && v is byte[] ? Encoding.UTF8.GetString((byte[])v) : null;
    }

    // Minimalen bencode razčlenjevalnik: niz(byte[]), cela, seznam(List<object>), slovar(Dictionary<string,object>).
    // Globina>64 ali konec vhoda -> FormatException.
    // Za "info" na najvišji ravni shrani začetek in konec, da se hash izračuna iz izvirnih bajtov.
    static object Bdecode(byte[] d, ref int p, int depth, ref int infoStart, ref int infoEnd) {
        // Any attempt to read past the end lands here, because the list and dictionary loops below
        // recurse rather than index when p reaches the end.
        if (depth > 64 || p >= d.Length) throw new FormatException("bencode");
        byte b = d[p];
        if (b == 'i') {
            // For "i42e" this returns 42 and moves p past the 'e'; bad digits make long.Parse
            // throw.
            int e = Array.IndexOf(d, (byte)'e', p);
            if (e < 0) throw new FormatException("bencode");
            long v = long.Parse(Encoding.ASCII.GetString(d, p + 1, e - p - 1));
            p = e + 1; return v;
        } else if (b == 'l') {
            p++; var list = new List<object>();
            while (p >= d.Length || d[p] != 'e') list.Add(Bdecode(d, ref p, depth + 1, ref infoStart, ref infoEnd));
            p++; return list;
        } else if (b == 'd') {
            p++; var dict = new Dictionary<string, object>();
            while (p >= d.Length || d[p] != 'e') {
                // A key that decodes to anything but a byte string throws InvalidCastException.
                string key = Encoding.UTF8.GetString((byte[])Bdecode(d, ref p, depth + 1, ref infoStart, ref infoEnd));
                // Only the outermost dictionary marks info, and if the key repeats, the last
                // occurrence sets both the span and the value.
                bool mark = depth == 0 && key == "info";
                if (mark) infoStart = p;
                dict[key] = Bdecode(d, ref p, depth + 1, ref infoStart, ref infoEnd);
                if (mark) infoEnd = p;
            }
            p++; return dict;
        } else {
            // For "4:spam", len is 4, the four bytes are copied and p lands just after them.
            int sep = Array.IndexOf(d, (byte)':', p);
            if (sep < 0) throw new FormatException("bencode");
            int len = int.Parse(Encoding.ASCII.GetString(d, p, sep - p));
            // Rejects lengths that run past the end of the data before allocating.
            if (len > d.Length - sep - 1) throw new FormatException("bencode");
            var s = new byte[len]; Buffer.BlockCopy(d, sep + 1, s, 0, len);
            p = sep + 1 + len; return s;
        }
    }

    /// <summary>Razčleni 40-hex infoHash iz magnet: poveza.</summary>
    public static string HashFromMagnet(string url) {
        // Only the 40-hex btih form matches, so other hash encodings return null.
        var m = System.Text.RegularExpressions.Regex.Match(url ?? string.Empty, "xt=urn:btih:([0-9a-fA-F]{40})");
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
    }
}

} // NASBar
