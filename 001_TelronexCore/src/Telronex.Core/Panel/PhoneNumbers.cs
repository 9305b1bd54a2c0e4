/*
 * Converts between stored phone strings and a country/national pair, using one table of ISO
 * country codes and dial prefixes. Split parses an international string by its longest dial
 * prefix. Compose rebuilds "+" plus the dial code plus the national digits. Geo picks a default
 * country from the user setting or the current culture. All of them read the Dial map, which is
 * built once from the table string.
 */
using System;
using System.Linq;
using Telronex.Core.Account;

namespace Telronex.Core.Panel;

// Catalogue téléphonique : code ISO du pays → indicatif d’appel.
public static class PhoneNumbers
{
    // CC → code d’appel (noms = ISO) — source unique.
    private const string DialList = "AD376 AE971 AF93 AG1 AI1 AL355 AM374 AO244 AR54 AS1 AT43 AU61 AW297 AX358 AZ994 BA387 BB1 BD880 BE32 BF226 BG359 BH973 BI257 BJ229 BL590 BM1 BN673 BO591 BQ599 BR55 BS1 BT975 BW267 BY375 BZ501 CA1 CD243 CF236 CG242 CH41 CI225 CK682 CL56 CM237 CN86 CO57 CR506 CU53 CV238 CW599 CY357 CZ420 DE49 DJ253 DK45 DM1 DO1 DZ213 EC593 EE372 EG20 ER291 ES34 ET251 FI358 FJ679 FK500 FM691 FO298 FR33 GA241 GB44 GD1 GE995 GF594 GG44 GH233 GI350 GL299 GM220 GN224 GP590 GQ240 GR30 GT502 GU1 GW245 GY592 HK852 HN504 HR385 HT509 HU36 ID62 IE353 IL972 IM44 IN91 IQ964 IR98 IS354 IT39 JE44 JM1 JO962 JP81 KE254 KG996 KH855 KI686 KM269 KN1 KP850 KR82 KW965 KY1 KZ7 LA856 LB961 LC1 LI423 LK94 LR231 LS266 LT370 LU352 LV371 LY218 MA212 MC377 MD373 ME382 MF590 MG261 MH692 MK389 ML223 MM95 MN976 MO853 MP1 MQ596 MR222 MS1 MT356 MU230 MV960 MW265 MX52 MY60 MZ258 NA264 NC687 NE227 NG234 NI505 NL31 NO47 NP977 NR674 NU683 NZ64 OM968 PA507 PE51 PF689 PG675 PH63 PK92 PL48 PM508 PR1 PS970 PT351 PW680 PY595 QA974 RE262 RO40 RS381 RU7 RW250 SA966 SB677 SC248 SD249 SE46 SG65 SH290 SI386 SK421 SL232 SM378 SN221 SO252 SR597 SS211 ST239 SV503 SX1 SY963 SZ268 TC1 TD235 TG228 TH66 TJ992 TL670 TM993 TN216 TO676 TR90 TT1 TV688 TW886 TZ255 UA380 UG256 US1 UY598 UZ998 VA39 VC1 VE58 VG1 VI1 VN84 VU678 WF681 WS685 XK383 YE967 YT262 ZA27 ZM260 ZW263";

    /// <summary>
    /// Each space-separated entry gives its first two characters as the key and the rest as the
    /// dial digits. Keys compare case-sensitively, and a repeated key would make ToDictionary throw
    /// during type initialization.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Dial =
        DialList.Split(' ').ToDictionary(x => x[..2], x => x[2..]);

    /// <summary>
    /// Upper-cases the code, so "fr" and "FR" both match. A null or unknown code gives an empty
    /// string.
    /// </summary>
    public static string DialOf(string cc)
        => Dial.TryGetValue((cc ?? "").ToUpperInvariant(), out var d) ? d : "";

    // Indicatifs partagés par plusieurs pays → géo préférée par défaut.
    private static readonly System.Collections.Generic.Dictionary<string, string> Shared = new()
    {
        ["1"] = "US", ["7"] = "RU", ["44"] = "GB", ["39"] = "IT", ["47"] = "NO",
        ["61"] = "AU", ["262"] = "RE", ["290"] = "SH", ["358"] = "FI", ["590"] = "GP", ["599"] = "CW", ["212"] = "MA",
    };

    // Sépare numéro stocké → (ISO, national). Prend le préfixe le plus long ; `geo` départage les partagés.
    public static (string Geo, string Num) Split(string value, string? geo = null)
    {
        var raw = (value ?? "").Trim();
        var d = new string(raw.Where(char.IsAsciiDigit).ToArray());
        if (d.Length == 0) return ("", "");
        // Without a leading "+" or "00", the digits are taken as a bare national number with no
        // country.
        if (!raw.StartsWith('+') && !raw.StartsWith("00", StringComparison.Ordinal)) return ("", d);   // saisie nationale nue
        if (raw.StartsWith("00", StringComparison.Ordinal)) d = d[2..];
        geo = (geo ?? "").ToUpperInvariant();
        // Tries 3-, then 2-, then 1-digit prefixes, so the longest matching dial code wins. For
        // example, "+1 555 0100" has the digits 15550100; it finds no 155 or 15 and matches 1.
        for (var k = 3; k >= 1; k--)
        {
            if (d.Length < k) continue;
            var pre = d[..k];
            var cands = Dial.Where(x => x.Value == pre).Select(x => x.Key).ToList();
            if (cands.Count == 0) continue;
            // The caller's geo wins if it shares the prefix, then the Shared preference, then the
            // first candidate. So the example gives ("US", "5550100"), or ("CA", "5550100") with
            // geo "ca".
            var pick = cands.Contains(geo) ? geo : (Shared.TryGetValue(pre, out var s) && cands.Contains(s) ? s : cands[0]);
            return (pick, d[k..]);
        }
        return ("", d);
    }

    // Reforme bien formée : dial du CC + national sans zéro de tête.
    public static string Compose(string cc, string num)
    {
        var d = new string((num ?? "").Where(char.IsAsciiDigit).ToArray());
        if (d.Length == 0) return "";
        var dial = DialOf(cc);
        // Leading zeros are dropped only when the code is known. Compose("us", "0555") gives
        // "+1555"; an unknown code returns "0555".
        return dial.Length > 0 ? "+" + dial + d.TrimStart('0') : d;
    }

    // ISO du pays (dial connu) : réglage perso → culture courante.
    public static string Geo()
    {
        var p = RegionalFormats.Country;
        // The setting is used as stored, so it must already be upper case to match a key.
        if (p != null && Dial.ContainsKey(p)) return p;
        try
        {
            // If RegionInfo rejects the culture name, it throws ArgumentException, which is caught
            // to give an empty string. A region missing from the table also gives an empty string.
            var c = new System.Globalization.RegionInfo(System.Globalization.CultureInfo.CurrentCulture.Name)
                .TwoLetterISORegionName.ToUpperInvariant();
            return Dial.ContainsKey(c) ? c : "";
        }
        catch (ArgumentException) { return ""; }
    }
}
