/*
 * Turns Unix timestamps in seconds, ages and byte counts into display text, using a shared Arabic
 * culture when L.Ar is set and the current culture otherwise. Every public method except
 * Relative's early word-only branches passes its text through L.Digits.
 */
using System.Globalization;

namespace TellaRex;

static class Dates
{
    /// <summary>
    /// This is re-read on every call, so a language switch applies to the next string formatted.
    /// </summary>
    static CultureInfo Culture => L.Ar ? ArCulture : CultureInfo.CurrentCulture;

    // One shared Arabic culture with a Gregorian calendar and European digits.
    static readonly CultureInfo ArCulture = MakeAr();
    /// <summary>
    /// GetCultureInfo returns a read-only culture, so it is cloned before its calendar and digits
    /// are changed.
    /// </summary>
    static CultureInfo MakeAr()
    {
        try { var c = (CultureInfo)CultureInfo.GetCultureInfo( "ar-AE" ).Clone();
              c.DateTimeFormat.Calendar = new GregorianCalendar();
              c.NumberFormat.NativeDigits = new[] { "0","1","2","3","4","5","6","7","8","9" };
              c.NumberFormat.DigitSubstitution = DigitShapes.None;
              return c; }
        catch { return CultureInfo.InvariantCulture; } // hosts without the Arabic culture
    }

    // Unix time → local time
    static System.DateTime Local( double unix ) =>
        System.DateTimeOffset.FromUnixTimeMilliseconds( (long)( unix * 1000 ) ).LocalDateTime;

    /// <summary>
    /// A value of zero or below gives a dash. Today shows the word plus the time, and yesterday
    /// shows only the word. Other dates show day and month, with the year added only outside the
    /// current year, e.g. "3 Mar" or "3 Mar 2024".
    /// </summary>
    public static string Short( double unix )
    {   if( unix <= 0 ) return "—";
        var dt = Local( unix );
        var now = System.DateTime.Now;
        var time = dt.ToString( Culture.DateTimeFormat.ShortTimePattern, Culture );
        if( dt.Date == now.Date ) return L.Digits( L.T( "Today" ) + " " + time );
        if( dt.Date == now.Date.AddDays( -1 ) ) return L.T( "Yesterday" );
        return L.Digits( dt.Year == now.Year ? dt.ToString( "d MMM", Culture ) : dt.ToString( "d MMM yyyy", Culture ) );
    }

    public static string Long( double unix )
    {   if( unix <= 0 ) return "—";
        var dt = Local( unix );
        return L.Digits( dt.ToString( "d MMM yyyy", Culture ) + " " + dt.ToString( Culture.DateTimeFormat.ShortTimePattern, Culture ) );
    }

    /// How long ago a moment was, in words.
    public static string Relative( System.DateTime d )
    {   var age = System.DateTime.Now - d;
        // Each unit is truncated, e.g. 90 minutes gives TotalHours 1.5, which prints as "1 hr
        // ago". A future moment has a negative age and lands here as "just now".
        if( age.TotalSeconds < 60 ) return L.T( "just now" );
        if( age.TotalMinutes < 60 ) return L.Count( (int)age.TotalMinutes, "1 min ago", "{0} min ago" );
        if( age.TotalHours < 24 ) return L.Count( (int)age.TotalHours, "1 hr ago", "{0} hr ago" );
        if( age.TotalDays < 7 ) return L.Count( (int)age.TotalDays, "1 day ago", "{0} days ago" );
        // From 7 to 34 days the count is whole weeks, e.g. 20 days / 7 = 2.86, which prints as "2
        // wk ago".
        if( age.TotalDays < 35 ) return L.Count( (int)(age.TotalDays / 7), "1 wk ago", "{0} wk ago" );
        return L.Digits( d.ToString( d.Year == System.DateTime.Now.Year ? "d MMM" : "d MMM yyyy", Culture ) );
    }

    /// <summary>
    /// Units step by 1000, not 1024, and stop at the last unit.
    /// </summary>
    public static string Bytes( long n )
    {   var u = L.Ar ? new[] { "بايت", "ك.ب", "م.ب", "غ.ب", "ت.ب" } : new[] { "bytes", "KB", "MB", "GB", "TB" };
        double v = n; int i = 0;
        while( v >= 1000 && i < u.Length - 1 ) { v /= 1000; i++; }
        // Below 1000 the exact count is grouped, e.g. "999 bytes". Above it, values under 10 keep
        // one decimal: 1,536,000 → 1.536 → "1.5 MB", while 12,345 → 12.345 → "12 KB".
        var num = i == 0 ? n.ToString( "N0", CultureInfo.InvariantCulture ) : v.ToString( v < 10 ? "0.#" : "0", CultureInfo.InvariantCulture );
        return L.Digits( num + " " + u[i] );
    }
}
