/*
 * Shows a list of named formulas, each with an image, read from an XML file, and lets the user
 * type values for the variables found in the chosen formula before evaluating it with the Flee
 * expression library. Choosing an entry fills the variable grid. Any grid edit or precision change
 * then calls Calculate. Calculate substitutes the values as decimal text, rewrites integer
 * dividends and '^' powers into forms the parser takes, compiles the text with CustomFleeFunctions
 * imported, and rounds and shows the result. CustomFleeFunctions supplies the functions callable
 * inside formulas plus a routine that spells amounts in Vietnamese words, and F1DataGridView makes
 * the numpad decimal key type the comma that the startup culture uses as decimal separator.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

using Flee.PublicTypes;
//================================
namespace TheTichDienTich
{
  /// <summary>
  /// Public static methods here become callable by name inside formulas once Calculate imports this
  /// type into its context; apart from SUMIF's criteria context and the comma flag, nothing here
  /// keeps state between calls.
  /// </summary>
  public class CustomFleeFunctions
  {
    /// <summary>
    /// Created on first use by GetCriteriaExpression and reused by every later SUMIF call; its
    /// single variable, input, is overwritten before each evaluation, so two SUMIF evaluations must
    /// not run at the same time.
    /// </summary>
    static private ExpressionContext m_calContext;
    //--------------------------------
    static private IGenericExpression<bool> GetCriteriaExpression(string criteria)
    {
      if (m_calContext == null)
      {
        m_calContext = new ExpressionContext();
        m_calContext.Options.CaseSensitive = false;
        // Arguments are split by ';' since commas appear inside numbers written with the startup
        // culture; RecreateParser makes the changed parser option take effect.
        m_calContext.ParserOptions.FunctionArgumentSeparator = ';';
        m_calContext.ParserOptions.RecreateParser();
        // Checked arithmetic makes overflow throw, and real literals compile as decimal so
        // comparisons against the decimal input need no conversion.
        m_calContext.Options.Checked = true;
        m_calContext.Options.RealLiteralDataType = Flee.PublicTypes.RealLiteralDataType.Decimal;

        // Declaring input with a decimal value fixes its type for every criteria compiled later in
        // this context.
        m_calContext.Variables.Add("input", 0m);
      }

      // Compiles anew on each call; criteria text that is not a valid boolean expression throws
      // here.
      return m_calContext.CompileGeneric<bool>(criteria);
    }
    //--------------------------------
    public static decimal SUM(params decimal[] args)
    {
      decimal result = 0m;

      foreach (decimal arg in args)
        result += arg;

      return result;
    }
    //--------------------------------
    public static decimal SUMIF(params object[] args)
    {
      // Arguments before the first string are the values tested, the string is the criteria, and
      // each number after it is summed where the value at the same index passes. Example:
      // SUMIF(1;5;9;">4";10;20;30) compiles input>4, 5 and 9 pass, so the result is 20+30 = 50.
      decimal result = 0m;

      List<decimal> values = new List<decimal>();
      List<decimal> valuesToSum = new List<decimal>();

      string criteria = null;
      bool isReadingBasedCriteria = false;
      for (int i = 0; i < args.Length; i++)
      {
        object arg = args[i];
        if (!(arg is string))
        {
          // numerics

          if (!isReadingBasedCriteria)
            values.Add(Convert.ToDecimal(arg));
          else
            valuesToSum.Add(Convert.ToDecimal(arg));
        }
        else
        {
          // criteria string
          
          criteria = arg.ToString();
          // Once a string is seen, every later number goes to valuesToSum; a second string
          // replaces the criteria but keeps this mode.
          isReadingBasedCriteria = true;
        }
      }

      
      // With no criteria string the result is 0.
      if (isReadingBasedCriteria)
      {
        // Any compile or evaluation error ends the work silently and returns what was summed so
        // far, which is 0 when compiling fails.
        try
        {
          // The criteria is appended straight after the variable name, so it must begin with a
          // comparison such as ">4".
          IGenericExpression<bool> exp = GetCriteriaExpression("input" + criteria);
          for (int i = 0; i < values.Count; i++)
          {
            // Pairs stop at the shorter list; extra values or extra numbers to sum are ignored.
            if (i >= valuesToSum.Count)
              break;
            decimal input = values[i];
            // The variable must be set before Evaluate, which reads it from the shared context.
            m_calContext.Variables["input"] = input;

            if (exp.Evaluate())
              result +=  valuesToSum[i];
          }
        }
        catch
        { }
      }

      return result;
    }
    //--------------------------------
    public static decimal MAX(params decimal[] args)
    {
      // An empty call returns decimal.MinValue.
      decimal result = decimal.MinValue;

      foreach (decimal arg in args)
      {
        if (result < arg)
          result = arg;
      }

      return result;
    }
    //--------------------------------
    public static decimal MIN(params decimal[] args)
    {
      // An empty call returns decimal.MaxValue.
      decimal result = decimal.MaxValue;

      foreach (decimal arg in args)
      {
        if (result > arg)
          result = arg;
      }

      return result;
    }
    //--------------------------------
    public static decimal PI()
    {
      // The double-to-decimal conversion keeps about 15 significant digits.
      return Convert.ToDecimal(Math.PI);
    }
    //--------------------------------
    // làm tròn hàm Math.Round không hoạt động nên phải viết lại
    public static decimal ROUNDUP(decimal number, decimal num_digits)
    {
      // num_digits is first rounded to a whole count; a count of 0 or below leaves the multiplier
      // at 1, so the number is rounded away from zero to an integer.
      int digits = Convert.ToInt32(Math.Round(num_digits,0, MidpointRounding.AwayFromZero));
      decimal multiply = 1m;
      if (digits == 1)
        multiply = 10;
      else if (digits > 1)
        multiply = Convert.ToDecimal(Math.Pow(10, digits));
      // Floor for negatives and Ceiling for positives both move away from zero: 2.341 with 2
      // digits gives 234.1, then 235, then 2.35, and -2.341 gives -2.35.
      number = number < 0 ? Math.Floor(number * multiply) : Math.Ceiling(number * multiply);
      if (digits > 0)
      {
        number /= multiply;
        number = Math.Round(number, digits, MidpointRounding.AwayFromZero);
      }
      return number;
    }
    //--------------------------------
    // làm tròn hàm Math.Round không hoạt động nên phải viết lại
    public static decimal ROUND(decimal number, decimal num_digits)
    {
      // Negative digits round to tens, hundreds and so on: ROUND(1250; -2) gives 12.5, then 13,
      // then 1300. Otherwise Math.Round with AwayFromZero turns 2.345 at 2 digits into 2.35 where
      // the default to-even rule gives 2.34.
      int digits = Convert.ToInt32(Math.Round(num_digits,0, MidpointRounding.AwayFromZero));
      if (digits < 0)
      {
        decimal multiply = Convert.ToDecimal(Math.Pow(10, Math.Abs(digits)));

        number = number / multiply;
        number = Math.Round(number, 0, MidpointRounding.AwayFromZero);
        number = number * multiply;
      }
      else
        number = Math.Round(number, digits, MidpointRounding.AwayFromZero);
      return number;
    }
    //--------------------------------
    public static decimal SIN(decimal number)
    {
      // This and the following wrappers work through double, so angles are in radians and results
      // keep about 15 significant digits; NaN or infinite results, as from ASIN(2), LOG(0) or
      // SQRT(-1), make Convert.ToDecimal throw, and Calculate shows that as an error.
      return (Convert.ToDecimal(Math.Sin(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal SINH(decimal number)
    {
      return (Convert.ToDecimal(Math.Sinh(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal ASIN(decimal number)
    {
      return (Convert.ToDecimal(Math.Asin(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal COS(decimal number)
    {
      return (Convert.ToDecimal(Math.Cos(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal COSH(decimal number)
    {
      return (Convert.ToDecimal(Math.Cosh(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal ACOS(decimal number)
    {
      return (Convert.ToDecimal(Math.Acos(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal TAN(decimal number)
    {
      return (Convert.ToDecimal(Math.Tan(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal TANH(decimal number)
    {
      return (Convert.ToDecimal(Math.Tanh(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal ARCTANG(decimal number)
    {
      return (Convert.ToDecimal(Math.Atan(Convert.ToDouble(number))));
    }
    //--------------------------------
    public static decimal ARCTANG2(decimal a, decimal b)
    {
      // Math.Atan2 takes y first, so a is the y and b the x coordinate.
      return (Convert.ToDecimal(Math.Atan2(Convert.ToDouble(a), Convert.ToDouble(b))));
    }
    //--------------------------------
    public static decimal LOG(decimal a)
    {
      return (Convert.ToDecimal(Math.Log(Convert.ToDouble(a))));
    }
    //--------------------------------
    public static decimal LOG(decimal a, decimal b)
    {
      // Logarithm of a in base b.
      return (Convert.ToDecimal(Math.Log(Convert.ToDouble(a), Convert.ToDouble(b))));
    }
    //--------------------------------
    public static decimal LOG10(decimal a)
    {
      return (Convert.ToDecimal(Math.Log10(Convert.ToDouble(a))));
    }
    //--------------------------------
    public static decimal POWER(decimal a, decimal b)
    {
      return Convert.ToDecimal(Math.Pow((Convert.ToDouble(a)), Convert.ToDouble(b)));
    }
    //--------------------------------
    public static decimal SQRT(decimal a)
    {
      return Convert.ToDecimal(Math.Sqrt(Convert.ToDouble(a)));
    }
    //================================
    #region Hàm đơn giá xây dựng
    //--------------------------------
    static private string[] ChuSo = new string[10] { " không", " một", " hai", " ba", " bốn", " năm", " sáu", " bảy", " tám", " chín" };
    /// <summary>
    /// Scale words indexed like so_chu: group i is worth 1000 to the power i, index 0 having no
    /// word.
    /// </summary>
    static private string[] Tien = new string[6] { "", " nghìn", " triệu", " tỷ", " nghìn tỷ", " triệu tỷ" };
    // thêm dấu "," vào hàm bằng chữ
    public static bool ThemDauPhayVaoHamBangChu = false;
    //--------------------------------
    public static string TienBangChu(decimal SoTien)
    {
      string ChuTien = DocTienBangChu(SoTien, " đồng");
      return (String.Format("Bằng chữ: {0}./.", ChuTien));
    }
    //--------------------------------
    private static string DocTienBangChu(decimal SoTien, string strTail)
    {
      // Splits the integer part into six three-digit groups, reads them from the highest non-zero
      // group down and adds each non-zero group's scale word; the int casts drop any fraction.
      int lan, i;
      decimal so;
      string KetQua = "";
      string tmp = "";
      int[] so_chu = new int[6];

      // A negative amount returns only '-', and zero returns the zero word followed by the tail.
      if (SoTien < 0) return "-";
      if (SoTien == 0) return "Không" + strTail;

      if (SoTien > 0)
      {
        so = SoTien;
      }
      else
      {
        so = -SoTien;
      }
      // Amounts above this bound return an empty string, which keeps so_chu[5] at most 8 and the
      // int casts in range.
      if (SoTien > 8999999999999999)
      {
        return "";
      }
      // Each step takes how many of one power of 1000 fit and subtracts them: 1005000 gives
      // so_chu[2]=1, so_chu[1]=5 and so_chu[0]=0.
      so_chu[5] = (int)(so / 1000000000000000);
      so = so - (long)so_chu[5] * 1000000000000000;
      so_chu[4] = (int)(so / 1000000000000);
      so = so - (long)so_chu[4] * 1000000000000;
      so_chu[3] = (int)(so / 1000000000);
      so = so - (long)so_chu[3] * 1000000000;
      so_chu[2] = (int)(so / 1000000);
      so_chu[1] = (int)((so % 1000000) / 1000);
      so_chu[0] = (int)(so % 1000);
      // lan marks the highest non-zero group; only that group is read with isFirst, so it gets no
      // leading zero hundreds.
      if (so_chu[5] > 0)
      {
        lan = 5;
      }
      else if (so_chu[4] > 0)
      {
        lan = 4;
      }
      else if (so_chu[3] > 0)
      {
        lan = 3;
      }
      else if (so_chu[2] > 0)
      {
        lan = 2;
      }
      else if (so_chu[1] > 0)
      {
        lan = 1;
      }
      else
      {
        lan = 0;
      }
      for (i = lan; i >= 0; i--)
      {
        // For 1005000 this yields "một triệu" then "không trăm linh năm nghìn", and the empty
        // units group adds nothing, giving "Một triệu không trăm linh năm nghìn đồng".
        tmp = DocSo3ChuSo(so_chu[i], (i == lan));
        KetQua += tmp;
        if (so_chu[i] != 0)
          KetQua += Tien[i];
        // With the flag on, a comma follows each non-empty group from millions up, never after
        // thousands or units.
        if (ThemDauPhayVaoHamBangChu && i > 1 && tmp != "") // nếu là tiền thi thêm dấu ',' vào. trong số < tỷ thì phải có và không phải hàng đơn vị
        {
          KetQua += ",";
        }
      }
      KetQua = KetQua.Trim() + strTail;

      // Every word carries a leading space, hence the Trim; then only the first character is
      // upper-cased.
      return (KetQua.Substring(0, 1).ToUpper() + KetQua.Substring(1));
    }
    //--------------------------------
    private static string DocSo3ChuSo(int baso, bool isFirst)
    {
      // Reads 0 to 999 as hundreds, tens and units words, each with a leading space; all zero
      // gives an empty string.
      int tram, chuc, donvi;
      string KetQuaLocal = "";
      tram = baso / 100;
      chuc = (baso % 100) / 10;
      donvi = baso % 10;
      if (tram == 0 && chuc == 0 && donvi == 0) return "";

      // A group below the leading one always states its hundreds, even zero, so 5 in that place
      // becomes "không trăm linh năm".
      if (tram != 0 || !isFirst)
      {
        KetQuaLocal += ChuSo[tram] + " trăm";
        if ((chuc == 0) && (donvi != 0)) KetQuaLocal += " linh";
      }
      // Tens from 2 to 9 use the digit word plus "mươi"; a tens digit of 1 uses "mười" alone.
      if ((chuc != 0) && (chuc != 1))
      {
        KetQuaLocal += ChuSo[chuc] + " mươi";
        if ((chuc == 0) && (donvi != 0)) KetQuaLocal += " linh";
      }
      if (chuc == 1) KetQuaLocal += " mười";
      switch (donvi)
      {
        // A unit of 1 becomes "mốt" after tens 2 to 9, as in 21 read as "hai mươi mốt"; after zero
        // tens or ten it stays "một".
        case 1:
          if ((chuc != 0) && (chuc != 1))
          {
            KetQuaLocal += " mốt";
          }
          else
          {
            KetQuaLocal += ChuSo[donvi];
          }
          break;
        // A unit of 5 after any non-zero tens becomes "lăm", as in 215 read as "hai trăm mười
        // lăm".
        case 5:
          if (chuc == 0)
          {
            KetQuaLocal += ChuSo[donvi];
          }
          else
          {
            KetQuaLocal += " lăm";
          }
          break;
        default:
          if (donvi != 0)
          {
            KetQuaLocal += ChuSo[donvi];
          }
          break;
      }
      return KetQuaLocal;
    }
    //--------------------------------
    #endregion
    //================================
  }//end public class CustomFleeFunctions
  //====================================
  public class F1DataGridView : DataGridView
  {
    // Không được dán dấu . (kí tự BDC) vào cell text
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      // In a text cell the numpad decimal key is swallowed and a comma keystroke is sent instead,
      // matching the ',' decimal separator that decimal.TryParse uses in Calculate under the
      // startup culture.
      if (CurrentCell is DataGridViewTextBoxCell && keyData == Keys.Decimal) // ở numpad
      {
        System.Windows.Forms.SendKeys.Send(",");
        return true; // stop other processing
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }
  }
 
  //================================
  public class Form1 : Form
  {
    //----------------------------
    const string DanhSachHinhFileName = "danh_sach_hinh.txt";
    //----------------------------
    #region Code generate bởi Visual C# Express
    private System.ComponentModel.IContainer components;
    private ListBox lbxHinh;
    private PictureBox pictureBox1;
    private F1DataGridView dataGridView1;
    private TextBox txtCongThuc;
    private Label label1;
    private DataGridViewTextBoxColumn Column1;
    private DataGridViewTextBoxColumn Column2;
    private TextBox txtCongThuc2;
    private Label label3;
    private TextBox txtResult;
    private Label label2;
    private NumericUpDown numPrecision;
    private LinkLabel linkLabel1;
    private PictureBox pictureBox2;


    #endregion
    //================================
    #region Code dựng Form và đọc file XML khi load form
    //--------------------------------
    public Form1()
    {
      InitializeComponent();
    }
    //--------------------------------
    private void Form1_Load(object sender, EventArgs e)
    {
      // The list file is looked up relative to the working directory; without it the form stays
      // empty.
      if (System.IO.File.Exists(DanhSachHinhFileName) == false)
      {
        MessageBox.Show("Không tìm thấy file: " + DanhSachHinhFileName, Application.ProductName,
          MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      List<Hinh> danhsach = new List<Hinh>();
      // Xem lại danh sách hình
      XmlDocument doc = new XmlDocument();
      // With no resolver, external references inside the file are not fetched while loading.
      doc.XmlResolver = null;
      doc.Load(DanhSachHinhFileName);
      // Every hinh element at any depth becomes an entry; children with other names are ignored,
      // and a missing child leaves its property null.
      var nodeList = doc.SelectNodes("//hinh");
      foreach (XmlNode node in nodeList)
      {
        Hinh hinh = new Hinh();
        foreach (XmlNode childNode in node.ChildNodes)
        {
          if (childNode.Name == "ten")
            hinh.Ten = childNode.InnerText;
          else if (childNode.Name == "cong_thuc")
            hinh.CongThuc = childNode.InnerText;
          else if (childNode.Name == "anh")
            hinh.Anh = childNode.InnerText;
        }
        danhsach.Add(hinh);
      }
      // sắp xếp lại danh sách
      danhsach.Sort((a, b) => { return a.Ten.CompareTo(b.Ten); });

      // Selecting index 0 after binding loads the first entry's image, variables and result.
      lbxHinh.DataSource = danhsach;
      lbxHinh.DisplayMember = "Ten";
      if (danhsach.Count > 0)
        lbxHinh.SelectedIndex = 0; 
    }
    #endregion
    //================================
    #region lbxHinh và dataGridView1 có khi thay đổi index
    //--------------------------------
    // hiển thị phần tử chọn trong lbxHinh
    private void lbxHinh_SelectedIndexChanged(object sender, EventArgs e)
    {
      Hinh ht = (Hinh)lbxHinh.SelectedItem;
      txtCongThuc.Text = ht.CongThuc;
      string imgFile = Path.Combine("HinhAnh", ht.Anh);
      // The old image is disposed only after the box holds its replacement, releasing the file
      // that Bitmap.FromFile keeps open.
      Image oldImage = pictureBox1.Image;
      if (System.IO.File.Exists(imgFile))
        pictureBox1.Image = Bitmap.FromFile(imgFile);
      else
        pictureBox1.Image = null;
      if (oldImage != null)
        oldImage.Dispose();

      List<CongThucVar> varList = new List<CongThucVar>();
      // tìm biến số trong công thức  (bắt đầu là chữ, có thể theo sau bởi số)
      Regex reg = new Regex(@"[a-z]+[0-9]*", RegexOptions.IgnoreCase);
      // Letters followed by digits match as one name, so "a1b" yields "a1" and "b"; a match
      // directly followed by '(' with no space is taken as a function and skipped, so in
      // "PI()*r^2*h" only r and h become rows.
      foreach (Match mat in reg.Matches(ht.CongThuc))
      {
        Group grp = mat.Groups[0];
        // phải xác minh đó không phải là tên fungtion. Nếu đằng sau là dấu ngoặc tròn thì đó là function
        if (ht.CongThuc.Substring(grp.Index + grp.Length).StartsWith("(") == false)
        {
          CongThucVar var = new CongThucVar();
          var.Ten = grp.Value;
          // New rows start at 1 so the formula can be evaluated at once.
          var.GiaTri = "1";

          // Duplicates are found by exact, case-sensitive name, so "R" and "r" give two rows
          // although the regex ignores case.
          if (varList.Exists((a) => { return (a.Ten == var.Ten); }) == false) // bỏ trùng lập
          {
            varList.Add(var);
          }
        }
      }
      // Binding a fresh list replaces all rows; Calculate reads this same list back from
      // DataSource.
      dataGridView1.DataSource = varList;
      Calculate();
    }
    //--------------------------------
    // Cập nhập kết quả vào txtResult
    private void dataGridView1_CellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
      // Negative indexes come from header cells; only real cell edits recalculate.
      if (e.RowIndex > -1 && e.ColumnIndex > -1)
        Calculate();
    }
    //--------------------------------
    private void Calculate()
    {
      // The grid's DataSource is the list built when an entry is selected; it is null until then.
      List<CongThucVar> varList = (List<CongThucVar>)dataGridView1.DataSource;
      if (varList == null)
        return;
      string congthuc = txtCongThuc.Text;

      // Thay thế biến số bằng số
      foreach (var var in varList)
      {
        decimal giatri;
        // Parsing uses the thread culture set at startup, so "2,5" means two and a half; text that
        // fails to parse counts as 0.
        decimal.TryParse(var.GiaTri, out giatri);
        // Word boundaries keep a variable r from replacing the r in r1; this match is
        // case-sensitive, and the value is written back with the same culture, so 2,5 stays "2,5".
        Regex reg = new Regex(String.Format(@"\b{0}\b", var.Ten));
        congthuc = reg.Replace(congthuc, giatri.ToString());
      }
      // hiển thị công thức với số vào txtCongThuc2
      txtCongThuc2.Text = congthuc;

      // Tính toán công thức với số
      ExpressionContext context = new ExpressionContext(); 
      // A new context is built on every call, with Math and CustomFleeFunctions imported and the
      // same options as GetCriteriaExpression: case-insensitive names, ';' between arguments,
      // checked overflow and decimal real literals.
      context.Imports.AddType(typeof(Math)); 
      context.Imports.AddType(typeof(CustomFleeFunctions)); 
      context.Options.CaseSensitive = false;
      context.ParserOptions.FunctionArgumentSeparator = ';';
      context.ParserOptions.RecreateParser();
      context.Options.Checked = true;
      context.Options.RealLiteralDataType = Flee.PublicTypes.RealLiteralDataType.Decimal;
      

      // === ĐÂY LÀ CODE HACK 2. chỉnh sửa lại các công thức đơn giản bị lỗi chia cho 0 ============
      // Tìm phép tính chia /
      if (congthuc.Contains("/"))
      {
        // 2) CÔNG THỨC: PHÉP CHIA CHO SỐ 0 ===============
        Regex regDivisionByZero = new Regex(@"\b(?<!,)\d+([\)\s]*/)", RegexOptions.IgnoreCase);
        // The pattern takes an integer not preceded by a comma and followed by optional ')' or
        // spaces and then '/'; group 1 starts just after the digits. So "7/2" becomes "7,0/2" and
        // "(3+4)/2" becomes "(3+4,0)/2", while "7,5/2" is untouched because its 5 follows a comma
        // and its 7 is not before '/'.
        Match matchDivisionByZero = regDivisionByZero.Match(congthuc);

        while (matchDivisionByZero.Success)
        {
          Group grp = matchDivisionByZero.Groups[1];
          // chia cho số 0 là sai nên sửa lại thay bằng ,0
          // hoạt động được là do những exception của regex "\b(?<!,)\d+([\)\s]*/)" đã bị loại trừ
          string insert = ",0"; 
          congthuc = congthuc.Insert(grp.Index, insert);
          // Nếu ko làm thế này thì một số trường hợp Regex sẽ khớp đến phép tính vừa đc thay đổi
          int newStartIndex = grp.Index + insert.Length;
          matchDivisionByZero = regDivisionByZero.Match(congthuc, newStartIndex);
        }
      }
      // =============================================================================

      // Thay ^ bằng function POWER, nếu không thay thế, người dùng sẽ tưởng là Khar^Bo_va_xua, 
      // nhưng thực ra là Kha^(Bo_va_xua)
      if (congthuc.Contains("^"))
      {
          // Runs after value substitution, so the operands are mostly numbers and bracketed
          // groups: "2*3^2" becomes "2*POWER(3;2)".
          congthuc = UsePowerFunction(congthuc);
      }
      
      try
      {
        // Compile and evaluation errors, including checked overflow and failed double-to-decimal
        // conversions in the helper functions, all land in the catch below.
        IGenericExpression<decimal> e = context.CompileGeneric<decimal>(congthuc);
        decimal result = e.Evaluate();

        // Rounds away from zero to the digits chosen in numPrecision, which the designer limits to
        // 0–20 with 4 at start.
        result = Math.Round(result, Convert.ToInt32(numPrecision.Value), MidpointRounding.AwayFromZero);

        txtResult.Text = result.ToString();
        // Restores the normal background after an earlier error turned it red.
        txtResult.BackColor = txtCongThuc.BackColor;
      }
      catch (Exception ex)
      {
        // hàm Flee(Dll) throw exception tiếng Anh, nên phải dịch sang tiếng Việt
        string err = ex.Message;
        // Only this exact library message is translated; any other message is shown unchanged.
        if (err == "Attempted to divide by zero.") err = "chia cho 0";

        txtResult.Text = "#lỗi: " + err;
        txtResult.BackColor = Color.Red;
      }
      
    }
    //--------------------------------
    #endregion
    //================================
    #region hackpowerfunction
    private string UsePowerFunction(string formula)
    {
      // Rewrites each a^b from left to right as POWER(a;b) using the items found on both sides;
      // "3^2^2" first becomes "POWER(3;2)^2", and that whole call is then wrapped again, so chains
      // group from the left.
      int powerIndex = formula.IndexOf('^');
      while (powerIndex > -1)
      {
        string prev = GetPreviousFormulaItem(formula, powerIndex);
        string next = GetNextFormulaItem(formula, powerIndex);
        int startRemoveIndex = powerIndex - prev.Length;
        // If either side comes back empty the '^' is left in place.
        if (prev != string.Empty && next != string.Empty)
        {
          int length = prev.Length + next.Length + 1;
          string formulaPower = String.Format("POWER({0};{1})", prev, next);
          formula = formula.Remove(startRemoveIndex, length);
          formula = formula.Insert(startRemoveIndex, formulaPower);
        }
        // prev.Length is never negative, so this test always holds and the next search starts one
        // past the old '^' position, which keeps a '^' that was not rewritten from being found
        // again.
        if(startRemoveIndex <= powerIndex ) // bình phương lìn trong chính nó, vòng lặp vô hạn.
          startRemoveIndex = powerIndex + 1;
        powerIndex = formula.IndexOf('^', startRemoveIndex);
      }
      return formula;
    }
    //--------------------------------
    private string GetPreviousFormulaItem(string formula, int index)
    {
      // Walks left from the '^', skipping whitespace. If the first non-letter seen is ')', it
      // matches brackets back to their '(' and then also takes any letters or digits before it as
      // a function name; otherwise it keeps letters, digits and commas and stops at any other
      // character. So "2*3,5^2" gives "3,5" and "2*SQRT(4)^2" gives "SQRT(4)".
      bool isCheckingChar = true; // khởi đầu thì ô đang đối chiếu là ô đầu tiên
      bool isBracket = false; // đây là nhóm tx(y) hay chỉ là biến số X
      int counter = 0; // đếm dấu ngoặc
      int startTrim = 0; // from index dùng cho Ngoặc Đơn
      bool isSearchedClosedBracket = false; // Kiểm tra có phải là nhóm tx(y) hay không
      // tìm về phía trái
      for (int i = index - 1; i > -1; i--)
      {
        char c = formula[i];
        if (!char.IsWhiteSpace(c)) // bỏ qua khoảng trắng vì nó ko nằm trong tính năng tìm kiếm
        {
          if (isCheckingChar && !char.IsLetter(c)) // kí tự đầu tiên có thể là ngoặc hoặc dấu phẩy(hàm nhiều tham số)
          {
            isBracket = c == ')';
            isCheckingChar = false;
          }
          if (isBracket) // được xác định (vì có ngoặc) là một công thức
          {
            if (!isSearchedClosedBracket)
            {
              if (c == ')')
                counter++;
              else if (c == '(')
                counter--;

              if (counter == 0)
              {
                isSearchedClosedBracket = true;
                continue;
              }
            }
            else if (!char.IsLetterOrDigit(c))
            {
              startTrim = i + 1;
              break;
            }
          }
          else if (!char.IsLetterOrDigit(c) && c != ',')
          {
            startTrim = i + 1;
            break;
          }
        }
      }
      // The item runs from startTrim up to the '^', so spaces between it and the '^' are included;
      // startTrim stays 0 when the scan reaches the start.
      return formula.Substring(startTrim, index - startTrim);
    }
    //--------------------------------
    private string GetNextFormulaItem(string formula, int index)
    {
      // Walks right from the '^'. A leading '(' or any later '(' switches to bracket matching, and
      // the item ends at the matching ')'; otherwise letters, digits, commas and one leading '-'
      // are kept up to the first other character. So "2^-3" gives "-3", "2^(1+1)*3" gives "(1+1)",
      // and "SQRT(4)" is taken whole.
      bool isCheckingChar = true;
      bool isBracket = false;
      int counter = 0;
      int endTrim = formula.Length - 1;
      for (int i = index + 1; i < formula.Length; i++)
      {
        char c = formula[i];
        if (!char.IsWhiteSpace(c))
        {
          // A '(' after a name opens a function call's arguments, which belong to the item too.
          if ((isCheckingChar && !char.IsLetter(c)) || c == '(')
          {
            isBracket = c == '(';
          }
          if (isBracket)
          {
            if (c == '(')
              counter++;
            else if (c == ')')
              counter--;

            if (counter == 0)
            {
              endTrim = i;
              break;
            }
          }
          else if (!char.IsLetterOrDigit(c) && c != ',')
          {
            if (c == '-' && isCheckingChar)
            { } // do nothing
            else
            {
              endTrim = i - 1;
              break;
            }
          }
          isCheckingChar = false;
        }
      }
      // endTrim starts at the last index, so an item reaching the end of the text is taken to the
      // end; the substring runs from just after the '^' through endTrim.
      return formula.Substring(index + 1, endTrim - index);
    }
    #endregion
    //================================
    #region control event
    private void numPrecision_ValueChanged(object sender, EventArgs e)
    {
      // A precision change reruns the whole calculation, not only the rounding.
      Calculate();
    }

    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      System.Diagnostics.Process.Start("http://www.phanmem.example/");
    }

    #endregion
    //================================
    #region InitializeComponent
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: Column1 shows CongThucVar.Ten read-only and Column2 edits GiaTri,
    /// numPrecision allows 0 to 20 starting at 4, and the handlers for Load, list selection, cell
    /// edits, precision changes and link clicks are attached here.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
      System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
      this.lbxHinh = new System.Windows.Forms.ListBox();
      this.pictureBox1 = new System.Windows.Forms.PictureBox();
      this.txtCongThuc = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.txtCongThuc2 = new System.Windows.Forms.TextBox();
      this.label3 = new System.Windows.Forms.Label();
      this.txtResult = new System.Windows.Forms.TextBox();
      this.label2 = new System.Windows.Forms.Label();
      this.numPrecision = new System.Windows.Forms.NumericUpDown();
      this.linkLabel1 = new System.Windows.Forms.LinkLabel();
      this.pictureBox2 = new System.Windows.Forms.PictureBox();
      this.dataGridView1 = new TheTichDienTich.F1DataGridView();
      this.Column1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.Column2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numPrecision)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
      this.SuspendLayout();
      // 
      // lbxHinh
      // 
      this.lbxHinh.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
      this.lbxHinh.FormattingEnabled = true;
      this.lbxHinh.ItemHeight = 16;
      this.lbxHinh.Location = new System.Drawing.Point(12, 6);
      this.lbxHinh.Name = "lbxHinh";
      this.lbxHinh.Size = new System.Drawing.Size(206, 484);
      this.lbxHinh.TabIndex = 0;
      this.lbxHinh.SelectedIndexChanged += new System.EventHandler(this.lbxHinh_SelectedIndexChanged);
      // 
      // pictureBox1
      // 
      this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.pictureBox1.Location = new System.Drawing.Point(224, 6);
      this.pictureBox1.Name = "pictureBox1";
      this.pictureBox1.Size = new System.Drawing.Size(200, 266);
      this.pictureBox1.TabIndex = 2;
      this.pictureBox1.TabStop = false;
      // 
      // txtCongThuc
      // 
      this.txtCongThuc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.txtCongThuc.Location = new System.Drawing.Point(302, 278);
      this.txtCongThuc.Name = "txtCongThuc";
      this.txtCongThuc.ReadOnly = true;
      this.txtCongThuc.Size = new System.Drawing.Size(350, 23);
      this.txtCongThuc.TabIndex = 4;
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(224, 281);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(72, 17);
      this.label1.TabIndex = 5;
      this.label1.Text = "Công thức";
      // 
      // txtCongThuc2
      // 
      this.txtCongThuc2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.txtCongThuc2.Location = new System.Drawing.Point(302, 307);
      this.txtCongThuc2.Name = "txtCongThuc2";
      this.txtCongThuc2.ReadOnly = true;
      this.txtCongThuc2.Size = new System.Drawing.Size(350, 23);
      this.txtCongThuc2.TabIndex = 6;
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label3.Location = new System.Drawing.Point(224, 339);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(57, 17);
      this.label3.TabIndex = 9;
      this.label3.Text = "Kết quả";
      // 
      // txtResult
      // 
      this.txtResult.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.txtResult.Location = new System.Drawing.Point(302, 336);
      this.txtResult.Name = "txtResult";
      this.txtResult.ReadOnly = true;
      this.txtResult.Size = new System.Drawing.Size(186, 23);
      this.txtResult.TabIndex = 8;
      // 
      // label2
      // 
      this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(494, 339);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(59, 17);
      this.label2.TabIndex = 10;
      this.label2.Text = "làm tròn";
      // 
      // numPrecision
      // 
      this.numPrecision.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.numPrecision.Location = new System.Drawing.Point(557, 337);
      this.numPrecision.Maximum = new decimal(new int[] {
            20,
            0,
            0,
            0});
      this.numPrecision.Name = "numPrecision";
      this.numPrecision.Size = new System.Drawing.Size(94, 23);
      this.numPrecision.TabIndex = 11;
      this.numPrecision.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
      this.numPrecision.ValueChanged += new System.EventHandler(this.numPrecision_ValueChanged);
      // 
      // linkLabel1
      // 
      this.linkLabel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.linkLabel1.AutoSize = true;
      this.linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.linkLabel1.Location = new System.Drawing.Point(303, 433);
      this.linkLabel1.Name = "linkLabel1";
      this.linkLabel1.Size = new System.Drawing.Size(192, 60);
      this.linkLabel1.TabIndex = 12;
      this.linkLabel1.TabStop = true;
      this.linkLabel1.Text = "PHẦN MỀM MẪU\r\nwww.phanmem.example\r\nlienhe@phanmem.example";
      this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
      // 
      // pictureBox2
      // 
      this.pictureBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
      this.pictureBox2.Location = new System.Drawing.Point(228, 429);
      this.pictureBox2.Name = "pictureBox2";
      this.pictureBox2.Size = new System.Drawing.Size(69, 69);
      this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.pictureBox2.TabIndex = 14;
      this.pictureBox2.TabStop = false;
      // 
      // dataGridView1
      // 
      this.dataGridView1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Column1,
            this.Column2});
      this.dataGridView1.Location = new System.Drawing.Point(430, 6);
      this.dataGridView1.Name = "dataGridView1";
      this.dataGridView1.RowHeadersVisible = false;
      this.dataGridView1.Size = new System.Drawing.Size(221, 266);
      this.dataGridView1.TabIndex = 3;
      this.dataGridView1.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridView1_CellValueChanged);
      // 
      // Column1
      // 
      this.Column1.DataPropertyName = "Ten";
      dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
      dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.Column1.DefaultCellStyle = dataGridViewCellStyle1;
      this.Column1.HeaderText = "Biến số";
      this.Column1.Name = "Column1";
      this.Column1.ReadOnly = true;
      this.Column1.Width = 80;
      // 
      // Column2
      // 
      this.Column2.DataPropertyName = "GiaTri";
      this.Column2.HeaderText = "Giá trị";
      this.Column2.Name = "Column2";
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(664, 507);
      this.Controls.Add(this.pictureBox2);
      this.Controls.Add(this.linkLabel1);
      this.Controls.Add(this.numPrecision);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.txtResult);
      this.Controls.Add(this.txtCongThuc2);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.txtCongThuc);
      this.Controls.Add(this.dataGridView1);
      this.Controls.Add(this.pictureBox1);
      this.Controls.Add(this.lbxHinh);
      this.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Margin = new System.Windows.Forms.Padding(4);
      this.Name = "Form1";
      this.Text = "Tính thể tích, diện tích F1";
      this.Load += new System.EventHandler(this.Form1_Load);
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numPrecision)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
    //================================
  } //end of public class Form1 : Form
  //================================
  // class dùng cho ListBox hiển thị danh sách hình công thức
  public class Hinh
  {
    /// <summary>
    /// Shown in the list and used as the sort key.
    /// </summary>
    public string Ten { get; set; }
    /// <summary>
    /// Formula text as read from the file; variables are extracted from it and it is evaluated
    /// after substitution.
    /// </summary>
    public string CongThuc { get; set; }
    /// <summary>
    /// Image file name, looked up under the HinhAnh folder.
    /// </summary>
    public string Anh { get; set; }
  } //end of public class Hinh
  //================================
  // class dùng cho datagridview hiển thị danh sách biến số
  public class CongThucVar
  {
    /// <summary>
    /// Variable name exactly as matched in the formula.
    /// </summary>
    public string Ten { get; set; }
    /// <summary>
    /// Kept as the text typed in the grid; Calculate parses it with the thread culture.
    /// </summary>
    public string GiaTri { get; set; }
  } // end of public class CongThucVar
  //
  //================================
}
