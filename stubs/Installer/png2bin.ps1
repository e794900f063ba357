# Stands in for the installer's png2bin.ps1, the converter the runtime runs from the installer
# folder (DartUserSkin.CreateSkin / RunPng2Bin): powershell.exe -File png2bin.ps1 -InputPng <png>
# -OutBin <bin>. It decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette, not interlaced)
# and writes the skin texture file the runtime loads: int32 width, int32 height, then RGBA32
# pixels, bottom row first as Unity's LoadRawTextureData expects. Exit 0 on success, 1 on error.
param(
  [Parameter(Mandatory=$true)][string]$InputPng,
  [Parameter(Mandatory=$true)][string]$OutBin
)
$ErrorActionPreference = 'Stop'
Add-Type -TypeDefinition @'
using System;
using System.IO;
using System.IO.Compression;
public static class Png2Bin
{
    static int BE(byte[] b, int o) { return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]; }
    public static void Convert(string png, string outBin)
    {
        byte[] f = File.ReadAllBytes(png);
        if (f.Length < 8 || f[0] != 0x89 || f[1] != 'P' || f[2] != 'N' || f[3] != 'G') throw new Exception("not a PNG");
        int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
        byte[] pal = null, trns = null;
        var idat = new MemoryStream();
        for (int o = 8; o + 8 <= f.Length; )
        {
            int len = BE(f, o);
            string t = System.Text.Encoding.ASCII.GetString(f, o + 4, 4);
            int d = o + 8;
            if (t == "IHDR") { w = BE(f, d); h = BE(f, d + 4); depth = f[d + 8]; type = f[d + 9]; interlace = f[d + 12]; }
            else if (t == "PLTE") { pal = new byte[len]; Buffer.BlockCopy(f, d, pal, 0, len); }
            else if (t == "tRNS") { trns = new byte[len]; Buffer.BlockCopy(f, d, trns, 0, len); }
            else if (t == "IDAT") idat.Write(f, d, len);
            else if (t == "IEND") break;
            o = d + len + 4;
        }
        if (depth != 8 || interlace != 0) throw new Exception("unsupported PNG (bit depth " + depth + ", interlace " + interlace + ")");
        int ch = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
        if (ch == 0) throw new Exception("unsupported PNG colour type " + type);
        int stride = w * ch;
        byte[] raw = new byte[(stride + 1) * h];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
        {
            int got = 0, n;
            while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
            if (got < raw.Length) throw new Exception("PNG data truncated");
        }
        byte[] cur = new byte[stride], prev = new byte[stride];
        byte[] outb = new byte[8 + w * h * 4];
        Buffer.BlockCopy(BitConverter.GetBytes(w), 0, outb, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(h), 0, outb, 4, 4);
        for (int y = 0; y < h; y++)
        {
            int rp = y * (stride + 1);
            int filter = raw[rp];
            for (int x = 0; x < stride; x++)
            {
                int a = x >= ch ? cur[x - ch] : 0, b = prev[x], c = x >= ch ? prev[x - ch] : 0;
                int v = raw[rp + 1 + x];
                switch (filter)
                {
                    case 1: v += a; break;
                    case 2: v += b; break;
                    case 3: v += (a + b) / 2; break;
                    case 4:
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        v += (pa <= pb && pa <= pc) ? a : (pb <= pc ? b : c);
                        break;
                }
                cur[x] = (byte)v;
            }
            int op = 8 + (h - 1 - y) * w * 4;   // bottom row first
            for (int x = 0; x < w; x++, op += 4)
            {
                byte r, g, bl, al = 255;
                if (type == 3)
                {
                    int i = cur[x];
                    r = pal[i * 3]; g = pal[i * 3 + 1]; bl = pal[i * 3 + 2];
                    if (trns != null && i < trns.Length) al = trns[i];
                }
                else if (ch <= 2) { r = g = bl = cur[x * ch]; if (ch == 2) al = cur[x * 2 + 1]; }
                else { r = cur[x * ch]; g = cur[x * ch + 1]; bl = cur[x * ch + 2]; if (ch == 4) al = cur[x * 4 + 3]; }
                outb[op] = r; outb[op + 1] = g; outb[op + 2] = bl; outb[op + 3] = al;
            }
            byte[] sw = prev; prev = cur; cur = sw;
        }
        File.WriteAllBytes(outBin, outb);
    }
}
'@
try {
  [Png2Bin]::Convert($InputPng, $OutBin)
  Write-Output ('[png2bin] OK ' + $OutBin)
  exit 0
}
catch {
  Write-Output ('[png2bin] ERROR ' + $_.Exception.Message)
  exit 1
}
