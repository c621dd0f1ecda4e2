/*
 * Wraps one stocktake line DTO as an editable grid row. It shows the stock figures as formatted
 * text and parses the typed count into Line.Actual, then sets Line.Adjust to the count minus the
 * system quantity. A status key and a default note follow from the sign of Adjust. Every edit
 * writes straight into the shared Line object, refreshes the bound properties and raises Changed.
 * ToInput then packages the id, the count and the user-entered note.
 */
using System;
using System.Data.Entity;
using System.Security.Cryptography;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace Lorrovan.ViewModels
{
    public class StocktakeLineItem : BaseViewModels
    {
        /// <summary>
        /// Tolerance for treating a quantity as zero or whole; it matches the four decimal places
        /// used by Format and by the rounding of Adjust.
        /// </summary>
        private const double Eps = 0.00005;

        public StocktakeLineDto Line { get; private set; }

        private int _stt;
        public int Stt
        {
            get { return _stt; }
            set { _stt = value; OnPropertyChanged(nameof(Stt)); }
        }

        public bool Is_Editable { get; set; }

        public event Action Changed;

        public StocktakeLineItem(StocktakeLineDto line, int stt, bool editable )
        {
            Line = line;
            Stt = stt;
            Is_Editable = editable;
            // Seeds the edit text from any stored count, so a reopened line shows it. A blank note
            // becomes null, so Note_Text shows the automatic note instead.
            _actualText = line.Actual.HasValue ? Format(line.Actual.Value) : "";
            _userNote = string.IsNullOrWhiteSpace(line.Note) ? null : line.Note;
        }


        public static string Format(double v)
        {
            // Keeps up to four decimals and uses the current culture's group separators; for
            // example, 1234.5 gives "1,234.5" under en-US.
            return v.ToString("#,##0.####",global::System.Globalization.CultureInfo.CurrentCulture);
        }

        public string Item_Name
        {
            get { return Line.Item_Name; }
        }

        public string Type_Text
        {
            get { return Line.Item_Type == 1 ? "Sản Phẩm" : "Nguyên Vật Liệu"; }
        }

        public string Unit
        {
            get { return Line.Unit; }
        }

        public string Beginning_Text
        {
            get { return Format(Line.Beginning); }
        }

        public string Bought_Text
        {
            get { return Format(Line.Bought); }
        }

        public string Sold_Text
        {
            get { return Format(Line.Sold); }
        }

        public string Other_Text
        {
            get
            {
                // Values within Eps of zero show as a plain "0". Anything else gets an explicit "+
                // " or "- " prefix followed by the magnitude.
                return Math.Abs(Line.Other) < Eps
                    ? "0"
                    : (Line.Other > 0 ? "+ " : "- ") + Format(Math.Abs(Line.Other));
            }
        }
        public string System_Text
        {
            get { return Format(Line.System); }
        }

        public string Moved_Text
        {
            get
            {
                // Only one message is shown. An automatic adjustment wins over pending post-count
                // purchases and sales, which win over the generic moved flag.
                if (Line.Auto_Adjusted)
                    return "Đã tự điều chỉnh (" + (Line.Auto_Delta >= 0 ? "+" : "-") +
                           Format(Math.Abs(Line.Auto_Delta)) + ")";
                if (Math.Abs(Line.Pending_Bought) > Eps || Math.Abs(Line.Pending_Sold) > Eps)
                    return "Phát sinh sau đếm: Mua +" + Format(Line.Pending_Bought) + ", Bán -" +
                           Format(Line.Pending_Sold);
                return Line.Has_Moved
                    ? "Có phát sinh (" + (Line.Moved >= 0 ? "+" : "-") + Format(Math.Abs(Line.Moved)) + ")"
                    : "";
            }
        }

        public double? Actual
        {
            get
            {
                return Line.Actual;
            }
           
        }

        private string _actualText;
        public string Actual_Text
        {
            get
            {
                return _actualText;
            }
            set
            {
                _actualText = value;
                double v;
                // Blank and unparseable text both clear Actual. The raw text is still kept in
                // _actualText, so Is_Valid_Actual can flag the bad input.
                if (string.IsNullOrWhiteSpace(value)) 
                {
                    Line.Actual = null;
                }
                else if (TryParse(value, out v))
                    Line.Actual = v;
                else
                    Line.Actual = null;
                // For example, an Actual of 10 against a System of 12.5 gives -2.5, which
                // Status_Key reports as "Short". With no count, Adjust is null.
                Line.Adjust = Line.Actual.HasValue ? (double?)Math.Round(Line.Actual.Value - Line.System, 4) : null;

                OnPropertyChanged(nameof(Actual_Text));
                OnPropertyChanged(nameof(Adjust_Text));
                OnPropertyChanged(nameof(Status_Key));
                // Note_Text is refreshed as well, because its automatic fallback depends on the
                // new Adjust.
                OnPropertyChanged(nameof(Note_Text));
                // Raised only after Line holds the new Actual and Adjust, so listeners see
                // consistent values.
                var h = Changed; if (h != null) h();
            }
        }

        public static bool TryParse(string text, out double value)
        {
            // All spaces are removed, so a count like "1 000" still parses.
            string t = (text ?? "").Trim().Replace(" ", "");
            // ưu tiên số theo văn hóa hiện tại, sau đó fallback sang '.'
            if (double.TryParse(t, global::System.Globalization.NumberStyles.Float,  global::System.Globalization.CultureInfo.CurrentCulture, out value) && value >= 0) return true;
            var nf = global::System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
            // Only text in strict grouped form, such as "1,234.5" under en-US, may use thousands
            // separators. This keeps a lone separator from being read as grouping.
            if (global::System.Text.RegularExpressions.Regex.IsMatch(t, "^\\d{1,3}(" + global::System.Text.RegularExpressions.Regex.Escape(nf.NumberGroupSeparator) + "\\d{3})+(" + global::System.Text.RegularExpressions.Regex.Escape(nf.NumberDecimalSeparator) + "\\d+)?$")
                && double.TryParse(t, global::System.Globalization.NumberStyles.Float | global::System.Globalization.NumberStyles.AllowThousands, global::System.Globalization.CultureInfo.CurrentCulture, out value) && value >= 0) return true;
            // The last attempt reads a comma as a decimal point; under en-US, "2,5" fails both
            // earlier attempts and becomes 2.5 here.
            if (double.TryParse(t.Replace(',', '.'), global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0) return true;
            value = 0;
            return false;
        }

        public bool Is_Valid_Actual
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_actualText)) return true;
                double v;
                if (!TryParse(_actualText, out v)) return false;
                // Lines with Item_Type 1 must hold a whole number within Eps; other types accept
                // fractions.
                return Line.Item_Type != 1 || Math.Abs(v - Math.Round(v)) < Eps;
            }
        }

        public double Adjust_Value
        {
            get
            {
                // A line with no count contributes zero.
                return Line.Adjust ?? 0;
            }
        }

        public string Adjust_Text
        {
            get
            {
                if (Line.Adjust == null) return "";
                var v = Line.Adjust.Value;
                if (Math.Abs(v) < Eps) return "0";
                return (v > 0 ? "+ " : "- ") + Format(Math.Abs(v));
            }
        }

        public string Status_Key
        {
            get
            {
                // "None" means no count was entered. Differences within Eps count as "Equal".
                if (Line.Adjust == null) return "None";
                if (Line.Adjust.Value < -Eps) return "Short";
                if (Line.Adjust.Value > +Eps) return "Over";
                return "Equal";
            }
        }

        public string Auto_Note
        {
            get
            {
                if (Line.Adjust == null || Math.Abs(Line.Adjust.Value) < Eps) return "";
                return Line.Adjust.Value < 0 ? "Điều Chỉnh Kho Do Thiếu" : "Điều Chỉnh Kho Do Thừa";
            }
        }

        private string _userNote;
        public string Note_Text
        {
            get
            {
                return string.IsNullOrWhiteSpace(_userNote) ? Auto_Note : _userNote;
            }
            set
            {
                // Clearing the note or typing the automatic text stores null, so the note keeps
                // tracking later changes to Adjust.
                _userNote = string.IsNullOrWhiteSpace(value) || value == Auto_Note ? null : value;
                Line.Note = _userNote;
                OnPropertyChanged(nameof(Note_Text));
                var h = Changed; if (h != null) h();
            }
        }

        public StocktakeLineInput ToInput()
        {
            // Only the user's own note is sent, never the displayed automatic fallback.
            return new StocktakeLineInput
            {
                Id = Line.Id,
                Actual = Line.Actual,
                Note = _userNote
            };
        }
    }
}
