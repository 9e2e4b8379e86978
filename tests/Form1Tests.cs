/*
 * Drives the shape-formula form end to end through its controls. Each test starts the form in a
 * folder holding a shape list, selects a shape by name, types variable values into the grid's
 * second column and reads the result text box. StartWith writes a temporary list whose names equal
 * their formulas, so tests can select shapes by formula. Expected texts use comma decimals, so
 * they rely on the culture set in Start. TienBangChu is called directly, and its static flag is
 * reset in finally so later tests see the default.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TheTichDienTich;
using Xunit;

// The form reads its shape list from the working directory, which the tests change one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Form1Tests
{
  /// <summary>
  /// Tests using this folder expect its shape list to hold the six shapes checked in the first
  /// test.
  /// </summary>
  static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;

  // Starts the form as Program.Main does, in the folder that holds the shape list.
  static Form1 Start(string folder)
  {
    Program.SetupCulture(Thread.CurrentThread);
    // Culture and working directory are both set before the form is created, because the expected
    // texts depend on both.
    Directory.SetCurrentDirectory(folder);
    var form = new Form1();
    form.Show();
    return form;
  }

  // Starts the form on a shape list of the test's own, one shape per formula, named by the formula.
  static Form1 StartWith(params string[] formulas)
  {
    // A random folder name gives each call its own list, so one test's shapes never mix with
    // another's.
    string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    Directory.CreateDirectory(folder);
    // A formula is inserted as-is, both as name and formula, so it must not contain XML markup
    // characters; for example, "a/b" becomes
    // <hinh><ten>a/b</ten><cong_thuc>a/b</cong_thuc><anh/></hinh>.
    File.WriteAllText(Path.Combine(folder, "danh_sach_hinh.txt"), "<danh_sach>" + string.Concat(formulas.Select(f =>
      "<hinh><ten>" + f + "</ten><cong_thuc>" + f + "</cong_thuc><anh/></hinh>")) + "</danh_sach>");
    return Start(folder);
  }

  static T Get<T>(Form form, string name) where T : Control
  {
    return (T)form.Controls[name];
  }

  static void Choose(Form form, string ten)
  {
    var list = Get<ListBox>(form, "lbxHinh");
    // An unknown name makes FindIndex return -1, which clears the list's selection.
    list.SelectedIndex = list.Items.Cast<Hinh>().ToList().FindIndex(h => h.Ten == ten);
  }

  static string Enter(Form form, params string[] values)
  {
    var grid = Get<DataGridView>(form, "dataGridView1");
    // Values fill the rows in order; passing more values than the grid has rows throws.
    for (int i = 0; i < values.Length; i++)
      grid.Rows[i].Cells[1].Value = values[i];
    // The result is read straight after the edits, because the form recalculates as each cell
    // changes.
    return Get<TextBox>(form, "txtResult").Text;
  }

  [Fact]
  public void Start_ListsTheShapesSortedAndShowsTheFirstResult()
  {
    using (var form = Start(OutputFolder))
    {
      var list = Get<ListBox>(form, "lbxHinh");
      Assert.Equal(new[] { "Hình cầu", "Hình chữ nhật", "Hình hộp chữ nhật", "Hình tam giác", "Hình tròn", "Hình trụ" },
        list.Items.Cast<Hinh>().Select(h => h.Ten));
      Assert.Equal(0, list.SelectedIndex);
      var grid = Get<DataGridView>(form, "dataGridView1");
      // Column 0 holds the variable name and column 1 its value, so the first shape starts with r
      // set to 1.
      Assert.Equal(new[] { "r:1" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + ":" + r.Cells[1].Value));
      Assert.Equal("4,1888", Get<TextBox>(form, "txtResult").Text);
    }
  }

  [Fact]
  public void EnteredValues_ReplaceTheVariablesAndAreCalculated()
  {
    using (var form = Start(OutputFolder))
    {
      Choose(form, "Hình chữ nhật");
      Assert.NotNull(Get<PictureBox>(form, "pictureBox1").Image);
      Assert.Equal("10,0", Enter(form, "2,5", "4"));
      Assert.Equal("2,5*4", Get<TextBox>(form, "txtCongThuc2").Text);
      // Text that is not a number gives 0 rather than an error.
      Assert.Equal("0", Enter(form, "x"));
    }
  }

  [Fact]
  public void Precision_ChangesTheRoundingOfTheResult()
  {
    using (var form = Start(OutputFolder))
    {
      Get<NumericUpDown>(form, "numPrecision").Value = 2;
      // Precision 2 rounds the same result that shows as 4,1888 by default.
      Assert.Equal("4,19", Get<TextBox>(form, "txtResult").Text);
    }
  }

  [Fact]
  public void Formulas_PowersDivisionsAndErrors()
  {
    using (var form = StartWith("(a+b)^2", "a^-b", "a/b", "a*a+", "a*a+b"))
    {
      Choose(form, "(a+b)^2");
      Assert.Equal("9", Enter(form, "1", "2"));
      Choose(form, "a^-b");
      // 2^-1 = 0,5, so a minus sign directly after ^ is accepted.
      Assert.Equal("0,5", Enter(form, "2", "1"));
      Choose(form, "a/b");
      Assert.Equal("0,3333", Enter(form, "1", "3"));
      var result = Get<TextBox>(form, "txtResult");
      Assert.Equal("#lỗi: chia cho 0", Enter(form, "1", "0"));
      Assert.Equal(Color.Red, result.BackColor);
      // An incomplete formula gives a different error text from division by zero.
      Choose(form, "a*a+");
      Assert.StartsWith("#lỗi: ", result.Text);
      Assert.NotEqual("#lỗi: chia cho 0", result.Text);
      Choose(form, "a*a+b");
      Assert.Equal(2, Get<DataGridView>(form, "dataGridView1").Rows.Count);
      // After a valid formula is chosen, the result box takes the formula box's colour again
      // instead of red.
      Assert.Equal(result.BackColor, Get<TextBox>(form, "txtCongThuc").BackColor);
    }
  }

  [Fact]
  public void Sumif_SumsWhereTheCriterionHoldsAndGivesZeroOnABadCriterion()
  {
    using (var form = StartWith("SUMIF(a;b;\">1\";c;d)", "SUMIF(a;b;\">>1\";c;d)"))
    {
      Choose(form, "SUMIF(a;b;\">1\";c;d)");
      Assert.Equal("4", Enter(form, "1", "2", "3", "4"));
      Assert.Equal("SUMIF(1;2;\">1\";3;4)", Get<TextBox>(form, "txtCongThuc2").Text);
      Choose(form, "SUMIF(a;b;\">>1\";c;d)");
      // A malformed criterion yields 0, not an error text.
      Assert.Equal("0", Enter(form, "1", "2", "3", "4"));
    }
  }

  [Fact]
  public void TienBangChu_ReadsAmountsInWords()
  {
    Assert.Equal("Bằng chữ: Không đồng./.", CustomFleeFunctions.TienBangChu(0));
    Assert.Equal("Bằng chữ: Một triệu không trăm linh năm nghìn đồng./.", CustomFleeFunctions.TienBangChu(1005000));
    Assert.Equal("Bằng chữ: Mười lăm đồng./.", CustomFleeFunctions.TienBangChu(15));
    Assert.Equal("Bằng chữ: Hai mươi mốt đồng./.", CustomFleeFunctions.TienBangChu(21));
    CustomFleeFunctions.ThemDauPhayVaoHamBangChu = true;
    try
    {
      // With the flag set, a comma follows the million group.
      Assert.Equal("Bằng chữ: Một triệu, không trăm linh năm nghìn đồng./.", CustomFleeFunctions.TienBangChu(1005000));
    }
    finally
    {
      CustomFleeFunctions.ThemDauPhayVaoHamBangChu = false;
    }
  }

  // Sends a key down to the control as the message loop would, before the control gets it.
  static bool Press(Control control, Keys key)
  {
    // WM_KEYDOWN carries the key code in wParam. PreProcessMessage returns true when the control
    // consumes the key itself.
    var msg = Message.Create(control.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)key, IntPtr.Zero);
    return control.PreProcessMessage(ref msg);
  }

  [Fact]
  public void GridTakesTheNumpadDecimalKeyInATextCell()
  {
    using (var form = Start(OutputFolder))
    {
      var grid = Get<DataGridView>(form, "dataGridView1");
      grid.CurrentCell = grid.Rows[0].Cells[1];
      Assert.True(Press(grid, Keys.Decimal));
      // A letter key is left to normal processing, so only the numpad decimal key is taken in the
      // text cell.
      Assert.False(Press(grid, Keys.A));
    }
  }
}
