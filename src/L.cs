/*
 * Turns the program's English texts into Arabic while Arabic is on, and leaves them English
 * otherwise. Callers pass the English text itself, so it is both what is shown and the key into
 * the table, and a text with no entry stays English. F translates a format template before filling
 * it, Count picks the one or many form, and Digits swaps Western digits for Arabic-Indic ones, so
 * numbers come out in the chosen language's digits. Init sets the one shared flag that all of
 * these read.
 */
using System.Globalization;

namespace TellaRex;

/// <summary>English and Arabic. Texts are written in English; while Arabic is on, T gives the
/// Arabic of each from one table.</summary>
static class L
{
    /// <summary>
    /// False until Init runs, so T, F, Count and Digits give English until then; only Init sets it.
    /// </summary>
    public static bool Ar { get; private set; }

    /// <summary>
    /// Only the exact string "ar" turns Arabic on; "en", "AR", an empty string or anything else
    /// gives English. Calling it again switches the language for later calls; text already on
    /// screen changes only when it is set again, as SearchPanel.ApplyLanguage does.
    /// </summary>
    public static void Init(string lang) => Ar = lang == "ar";

    /// <summary>
    /// The key is matched ordinally, so case, spaces and punctuation must agree exactly: "Vector"
    /// and "Vector " are separate entries. With Arabic off the table is never read, and a text
    /// missing from it falls back to the English.
    /// </summary>
    public static string T(string en) => Ar && Arabic.TryGetValue(en, out var ar) ? ar : en;

    /// <summary>
    /// The template is translated before formatting, so the Arabic one can place the arguments in
    /// another order: "All {0} {1} accounts" puts {1} first in Arabic. The invariant culture writes
    /// numbers with Western digits, which Digits can then convert; a placeholder index beyond the
    /// arguments makes string.Format throw.
    /// </summary>
    public static string F(string en, params object[] args) => string.Format(CultureInfo.InvariantCulture, T(en), args);

    /// The one form for 1, else the many form with the number in it.
    public static string Count(int n, string one, string many) => Digits(n == 1 ? T(one) : F(many, n));

    /// Western digits become Arabic-Indic while Arabic is on.
    public static string Digits(string s)
    {
        // With Arabic off the input comes back as it is, not copied.
        if (!Ar) return s;
        // Strings can't be changed in place, so the digits are swapped in a copy of the
        // characters.
        var c = s.ToCharArray();
        for (int i = 0; i < c.Length; i++)
            if (c[i] is >= '0' and <= '9') c[i] = (char)('٠' + (c[i] - '0'));
        // A new string is built even when no digit was found.
        return new string(c);
    }

    /// <summary>
    /// Each key is the English exactly as callers pass it to T, F or Count, and each Arabic value
    /// keeps the same {0} and {1} placeholders as its key, so F fills it with the same arguments.
    /// Some names, such as PDF or Excel, map to themselves. A repeated key is not an error here:
    /// the indexer initializer keeps the later value.
    /// </summary>
    static readonly Dictionary<string, string> Arabic = new(StringComparer.Ordinal)
    {
        // places and scopes
        ["Home"] = "المجلد الرئيسي",
        ["Apps"] = "التطبيقات",
        ["Everywhere"] = "في كل مكان",
        ["Every location: this PC, cloud folders, drives and servers"] = "كل المواقع: هذا الكمبيوتر ومجلدات السحابة والأقراص والخوادم",
        ["This PC"] = "هذا الكمبيوتر",
        ["Home and the apps on this PC"] = "المجلد الرئيسي والتطبيقات على هذا الكمبيوتر",
        ["All {0} {1} accounts"] = "كل حسابات {1} ({0})",
        ["My OneDrive"] = "OneDrive الخاص بي",
        [", without the folders others shared with you"] = "، دون المجلدات التي شاركها الآخرون معك",
        ["Shared with me"] = "تمت مشاركته معي",
        ["Shared with you in OneDrive: "] = "تمت مشاركته معك في OneDrive: ",
        ["{0} is not connected - its saved list is searched"] = "{0} غير متصل - يُبحث في قائمته المحفوظة",
        ["Servers"] = "الخوادم",
        ["No network drive is connected - map one in File Explorer"] = "لا يوجد قرص شبكة متصل - أضف واحدًا من مستكشف الملفات",
        ["Connected servers: "] = "الخوادم المتصلة: ",
        ["In “{0}”"] = "في «{0}»",
        // kinds
        ["Folders"] = "المجلدات",
        ["Vector"] = "رسوم متجهة",
        ["Raster"] = "صور نقطية",
        ["PDF"] = "PDF",
        ["InDesign"] = "InDesign",
        ["Design files"] = "ملفات التصميم",
        ["Word"] = "Word",
        ["PowerPoint"] = "PowerPoint",
        ["Excel"] = "Excel",
        ["Video"] = "فيديو",
        ["Audio"] = "صوت",
        ["Fonts"] = "خطوط",
        ["Archives"] = "أرشيفات",
        ["Text & Code"] = "نصوص وبرمجة",
        ["3D & CAD"] = "ثلاثي الأبعاد وCAD",
        ["eBooks"] = "كتب إلكترونية",
        ["Email"] = "بريد إلكتروني",
        ["Other"] = "أخرى",
        ["Vector "] = "متجه",
        ["Raster "] = "نقطي",
        ["Logos"] = "الشعارات",
        ["Recent folders"] = "المجلدات الأخيرة",
        // sorting
        ["Date Modified"] = "تاريخ التعديل",
        ["Date Created"] = "تاريخ الإنشاء",
        ["Date Added"] = "تاريخ الإضافة",
        ["Name"] = "الاسم",
        ["Newest modified"] = "الأحدث تعديلًا",
        ["Newest created"] = "الأحدث إنشاءً",
        ["Newest added"] = "الأحدث إضافةً",
        ["Name A–Z"] = "الاسم أ–ي",
        // dates
        ["Today"] = "اليوم",
        ["Yesterday"] = "أمس",
        ["just now"] = "الآن",
        ["1 min ago"] = "قبل دقيقة",
        ["{0} min ago"] = "قبل {0} دقيقة",
        ["1 hr ago"] = "قبل ساعة",
        ["{0} hr ago"] = "قبل {0} ساعة",
        ["1 day ago"] = "قبل يوم",
        ["{0} days ago"] = "قبل {0} أيام",
        ["1 wk ago"] = "قبل أسبوع",
        ["{0} wk ago"] = "قبل {0} أسابيع",
        // the search window
        ["Search files and folders"] = "ابحث في الملفات والمجلدات",
        ["All kinds"] = "كل الأنواع",
        ["Pinned"] = "المثبتة",
        ["Frequent"] = "الأكثر استخدامًا",
        ["Recent"] = "الأخيرة",
        ["Searching…"] = "جارٍ البحث…",
        ["No results"] = "لا توجد نتائج",
        ["1 result"] = "نتيجة واحدة",
        ["{0} results"] = "{0} نتيجة",
        ["Show all {0}"] = "عرض كل {0}",
        ["1 more copy"] = "نسخة أخرى",
        ["{0} more copies"] = "{0} نسخ أخرى",
        ["Open"] = "فتح",
        ["Show in Folder"] = "إظهار في المجلد",
        ["Copy Path"] = "نسخ المسار",
        ["Pin Folder"] = "تثبيت المجلد",
        ["Unpin Folder"] = "إلغاء تثبيت المجلد",
        ["Move Up"] = "نقل لأعلى",
        ["Move Down"] = "نقل لأسفل",
        ["Hide"] = "إخفاء",
        ["Quick Look"] = "نظرة سريعة",
        ["Path copied"] = "تم نسخ المسار",
        ["Pinned {0}"] = "تم تثبيت {0}",
        ["Unpinned"] = "تم إلغاء التثبيت",
        ["Can't open it"] = "تعذّر فتحه",
        ["That item is no longer there."] = "هذا العنصر لم يعد موجودًا.",
        ["{0} is not connected."] = "{0} غير متصل.",
        ["That folder isn't available - its drive may not be connected."] = "هذا المجلد غير متاح - ربما قرصه غير متصل.",
        ["That item is not available."] = "هذا العنصر غير متاح.",
        // tray menu
        ["Search Files and Folders…"] = "البحث في الملفات والمجلدات…",
        ["Indexing {0}… {1}"] = "جارٍ فهرسة {0}… {1}",
        ["{0} items indexed"] = "{0} عنصر مفهرس",
        ["Rebuild Index"] = "إعادة بناء الفهرس",
        ["Settings…"] = "الإعدادات…",
        ["Quit TellaRex"] = "إنهاء TellaRex",
        // settings
        ["TellaRex Settings"] = "إعدادات TellaRex",
        ["Language"] = "اللغة",
        ["Shortcuts"] = "الاختصارات",
        ["Ctrl+F in File Explorer opens TellaRex instead of File Explorer's search"] = "Ctrl+F في مستكشف الملفات يفتح TellaRex بدلًا من بحث مستكشف الملفات",
        ["Only while File Explorer is the window in front - Ctrl+F keeps working in PowerPoint, Word and every other app."] = "فقط عندما يكون مستكشف الملفات هو النافذة الأمامية - يبقى Ctrl+F كما هو في PowerPoint وWord وكل تطبيق آخر.",
        ["Shortcut anywhere"] = "اختصار من أي مكان",
        ["Another app already uses {0}. Pick a different one."] = "تطبيق آخر يستخدم {0} بالفعل. اختر اختصارًا آخر.",
        ["Taskbar button"] = "زر شريط المهام",
        ["Open Start, right-click TellaRex and choose Pin to taskbar. Clicking it opens the search."] = "افتح قائمة ابدأ، وانقر بزر الماوس الأيمن على TellaRex واختر التثبيت على شريط المهام. النقر عليه يفتح البحث.",
        ["Recent and frequent folders"] = "المجلدات الأخيرة والأكثر استخدامًا",
        ["Remember the folders I open in File Explorer"] = "تذكّر المجلدات التي أفتحها في مستكشف الملفات",
        ["TellaRex asks File Explorer every two seconds, while it is in front, which folder its window shows. It also notes the folders of files you open in any app (Windows' Recent items)."] = "يسأل TellaRex مستكشف الملفات كل ثانيتين، ما دام في المقدمة، عن المجلد الذي تعرضه نافذته. ويسجّل أيضًا مجلدات الملفات التي تفتحها في أي تطبيق (العناصر الأخيرة في Windows).",
        ["Clear History"] = "مسح السجل",
        ["Search these places"] = "ابحث في هذه الأماكن",
        ["Add Folder…"] = "إضافة مجلد…",
        ["Remove"] = "إزالة",
        ["Search This Folder"] = "ابحث في هذا المجلد",
        ["That folder is already in the list."] = "هذا المجلد موجود في القائمة بالفعل.",
        ["It is already searched as part of {0}."] = "يُبحث فيه بالفعل كجزء من {0}.",
        ["Drives and network drives are added by themselves when they connect. A place that is not connected keeps its list, so its files still show up (greyed). Folders you add yourself can be removed."] = "تُضاف الأقراص وأقراص الشبكة من تلقاء نفسها عند اتصالها. المكان غير المتصل يحتفظ بقائمته، فتظل ملفاته تظهر (باهتة). ويمكن إزالة المجلدات التي تضيفها بنفسك.",
        ["General"] = "عام",
        ["Open TellaRex when I sign in to Windows"] = "افتح TellaRex عند تسجيل الدخول إلى Windows",
        ["Only file and folder names and dates are indexed, on this PC. Nothing is uploaded."] = "تُفهرس أسماء الملفات والمجلدات وتواريخها فقط، على هذا الكمبيوتر. لا يُرفع أي شيء.",
        ["Off"] = "متوقف",
        ["Indexing… {0}"] = "جارٍ الفهرسة… {0}",
        ["{0} items"] = "{0} عنصر",
        ["not connected"] = "غير متصل",
        ["scanned {0}"] = "فُحص {0}",
    };
}
