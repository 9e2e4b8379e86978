/*
 * Starts the Windows Forms application after giving the UI thread an en-US culture changed to use
 * ',' as decimal separator, '.' for grouping and ';' as list separator, so values typed in the
 * grid and decimals written into formulas both use commas.
 */
using System;
using System.Windows.Forms;
//
using System.Threading;
using System.Globalization;

namespace TheTichDienTich
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      SetupCulture(Thread.CurrentThread);

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new Form1());
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/05bk132t(v=vs.100).aspx
    /// Cho đảm bảo cú pháp C# trong .net luôn là en-US
    /// </summary>
    /// <param name="t"></param>
    public static void SetupCulture(Thread t)
    {
      t.CurrentCulture = new CultureInfo("en-US");
      // A culture made by its constructor is writable, so these edits apply; the same settings are
      // repeated for CurrentUICulture.
      t.CurrentCulture.NumberFormat.NumberDecimalSeparator = ",";
      t.CurrentCulture.NumberFormat.NumberGroupSeparator = ".";
      t.CurrentCulture.NumberFormat.PositiveSign = "";
      t.CurrentCulture.NumberFormat.NegativeSign = "-";
      t.CurrentCulture.TextInfo.ListSeparator = ";";

      t.CurrentUICulture = new CultureInfo("en-US");
      t.CurrentUICulture.NumberFormat.NumberDecimalSeparator = ",";
      t.CurrentUICulture.NumberFormat.NumberGroupSeparator = ".";
      t.CurrentUICulture.NumberFormat.PositiveSign = "";
      t.CurrentUICulture.NumberFormat.NegativeSign = "-";
      t.CurrentUICulture.TextInfo.ListSeparator = ";";
    }
  }
}
