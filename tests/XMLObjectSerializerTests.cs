/*
 * Exercises the static XMLObjectSerializer helpers. These cover gzip of bytes, XML and binary
 * serialization through strings, streams and files, and copying values between objects, DataRows
 * and WinForms controls whose Tag names a member. They also cover mapping properties to database
 * fields by attributes, and converting and formatting values. Customer mixes properties of several
 * types with a public field, Note. Article carries FieldPrefix and FieldTranslate to test field
 * names.
 */
namespace Dalmemex.Tests
{
  using System;
  using System.Data;
  using System.IO;
  using System.Text;
  using System.Windows.Forms;
  using Dalmemex.Attributes;
  using Dalmemex.Tools;
  using Xunit;

  [Serializable]
  public class Customer
  {
    public string Name { get; set; }
    public double Amount { get; set; }
    public bool Active { get; set; }
    public DayOfWeek Day { get; set; }
    public string Note;
  }

  /// <summary>
  /// With prefix ART_, a property without a FieldTranslate name maps to ART_ plus its name, so
  /// Number becomes ART_Number. Text keeps its own name, ART_TEXT, and Cache is left out.
  /// </summary>
  [FieldPrefix("ART_")]
  public class Article
  {
    public int Number { get; set; }
    [FieldTranslate("ART_TEXT")]
    public string Text { get; set; }
    [FieldTranslate(Ignore = true)]
    public string Cache { get; set; }
  }

  public class XMLObjectSerializerTests
  {
    static Customer Sample()
    {
      return new Customer { Name = "Meier", Amount = 1234.5, Active = true, Day = DayOfWeek.Friday, Note = "n" };
    }

    [Fact]
    public void GzipRoundTripsBytesAndBase64()
    {
      byte[] data = Encoding.UTF8.GetBytes(new string('a', 5000) + "end");
      byte[] packed = XMLObjectSerializer.CompressBytes(data);
      // 5000 repeated characters compress, so the gzip output must come out shorter than the
      // input.
      Assert.True(packed.Length < data.Length);
      Assert.Equal(data, XMLObjectSerializer.DeCompressBytes(packed));
      // DeCompressBytes also gives the data back from CompressBytesBase64's output.
      Assert.Equal(data, XMLObjectSerializer.DeCompressBytes(XMLObjectSerializer.CompressBytesBase64(data)));

      MemoryStream output = new MemoryStream();
      // CopyStream returns the number of bytes copied: 5000 + 3 = 5003 here.
      Assert.Equal(data.Length, XMLObjectSerializer.CopyStream(new MemoryStream(data), output));
      Assert.Equal(data, output.ToArray());
    }

    [Fact]
    public void SerializeToFileRoundTripsAndRemovesTheFileOnFailure()
    {
      string file = Path.GetTempFileName();
      XMLObjectSerializer.SerializeToFile(Sample(), file);
      Customer back = (Customer)XMLObjectSerializer.DeSerializeFromFile(typeof(Customer), file);
      Assert.Equal("Meier", back.Name);
      Assert.Equal(DayOfWeek.Friday, back.Day);

      // a Hashtable can't be written as XML
      Assert.ThrowsAny<Exception>(() => XMLObjectSerializer.SerializeToFile(new System.Collections.Hashtable(), file));
      // The failed call removes the file it was given, even though the first call had written that
      // file.
      Assert.False(File.Exists(file));
      // the real error, when the file can't be opened
      Assert.Throws<DirectoryNotFoundException>(() => XMLObjectSerializer.SerializeToFile(Sample(), Path.Combine(file, "x.xml")));
    }

    [Fact]
    public void SerializeToStringAndStreamAndCloneObject()
    {
      string xml = XMLObjectSerializer.Serialize(Sample());
      Assert.StartsWith("<", xml);
      Assert.Equal(1234.5, ((Customer)XMLObjectSerializer.DeSerialize(typeof(Customer), xml)).Amount);
      // An empty string yields null rather than an exception.
      Assert.Null(XMLObjectSerializer.DeSerialize(typeof(Customer), ""));

      MemoryStream stream = new MemoryStream();
      XMLObjectSerializer.Serialize(Sample(), stream);
      stream.Position = 0;
      Assert.Equal("n", ((Customer)XMLObjectSerializer.DeSerialize(typeof(Customer), stream)).Note);

      Customer original = Sample();
      Customer clone = (Customer)XMLObjectSerializer.CloneObject(original);
      Assert.NotSame(original, clone);
      // The clone serializes to the same XML as the sample, so every serialized member was copied
      // into a new instance.
      Assert.Equal(xml, XMLObjectSerializer.Serialize(clone));
    }

    [Fact]
    public void BinarySerializationPlainAndCompressed()
    {
      Customer back = (Customer)XMLObjectSerializer.BinDeSerialize(XMLObjectSerializer.BinSerialize(Sample()));
      Assert.Equal("Meier", back.Name);
      back = (Customer)XMLObjectSerializer.BinDeSerializeCompress(XMLObjectSerializer.BinSerializeCompress(Sample()));
      Assert.Equal(1234.5, back.Amount);
    }

    [Fact]
    public void FormFromObjectAndBack()
    {
      TextBox name = new TextBox { Tag = "Name" };
      // A Tag holds the member name and, after a comma, a format. "Amount,0.00" shows 1234.5 as
      // 1234.50, in the current culture.
      Label amount = new Label { Tag = "Amount,0.00" };
      CheckBox active = new CheckBox { Tag = "Active" };
      TextBox note = new TextBox { Tag = "Note" };
      // Name and Active sit inside a nested Panel and Amount is a Label, so the mapping reaches
      // child controls and fills several control types.
      Panel panel = new Panel();
      panel.Controls.Add(name);
      panel.Controls.Add(active);
      Form form = new Form();
      form.Controls.Add(panel);
      form.Controls.Add(amount);
      form.Controls.Add(note);

      Customer customer = Sample();
      XMLObjectSerializer.SetDataToForm(form.Controls, customer);
      Assert.Equal("Meier", name.Text);
      Assert.Equal(1234.5.ToString("0.00"), amount.Text);
      Assert.True(active.Checked);
      Assert.Equal("n", note.Text);

      // Nothing changed since the form was filled, so the method returns false. After the edits
      // below it returns true.
      Assert.False(XMLObjectSerializer.UpdateDataToObject(form.Controls, customer));
      name.Text = "Huber";
      active.Checked = false;
      note.Text = "m";
      // Text without the format still reads back as the number 99.
      amount.Text = "99";
      Assert.True(XMLObjectSerializer.UpdateDataToObject(form.Controls, customer));
      Assert.Equal("Huber", customer.Name);
      Assert.False(customer.Active);
      Assert.Equal("m", customer.Note);
      Assert.Equal(99, customer.Amount);
      note.Text = "o";
      // A change to the Note field alone is enough for true.
      Assert.True(XMLObjectSerializer.UpdateDataToObject(form.Controls, customer));
    }

    [Fact]
    public void FormFromDataRowAndBack()
    {
      DataTable table = new DataTable();
      // The column's MaxLength of 20 is asserted to reach the TextBox's MaxLength.
      table.Columns.Add("Name", typeof(string)).MaxLength = 20;
      table.Columns.Add("Amount", typeof(double));
      DataRow row = table.Rows.Add("Meier", 3.0);
      TextBox name = new TextBox { Tag = "Name" };
      TextBox amount = new TextBox { Tag = "Amount,0.00" };
      GroupBox group = new GroupBox();
      group.Controls.Add(amount);
      Form form = new Form();
      form.Controls.Add(name);
      form.Controls.Add(group);

      XMLObjectSerializer.SetDataToForm(form.Controls, row);
      Assert.Equal("Meier", name.Text);
      Assert.Equal(20, name.MaxLength);
      Assert.Equal(3.0.ToString("0.00"), amount.Text);

      name.Text = "Huber";
      // The text uses the current culture's decimal separator so it reads back as 4.5.
      amount.Text = 4.5.ToString();
      XMLObjectSerializer.UpdateDataToDataRow(form.Controls, row);
      Assert.Equal("Huber", row["Name"]);
      Assert.Equal(4.5, row["Amount"]);
    }

    [Fact]
    public void ObjectAndDataRowMappingByAttributes()
    {
      XMLObjectSerializer.ObjectInfomation info = XMLObjectSerializer.GetObjectDefinition(typeof(Article));
      // Definitions are cached per type, so a second call returns the same instance.
      Assert.Same(info, XMLObjectSerializer.GetObjectDefinition(typeof(Article)));
      // The lookup ignores letter case, so "number" finds Number.
      Assert.Equal("ART_Number", info.GetDBField("number"));
      Assert.Equal("ART_TEXT", info.GetDBField("Text"));
      Assert.Null(info.GetDBField("Cache"));

      DataTable table = XMLObjectSerializer.GetTableFromType(typeof(Article));
      // Cache is ignored, so the table has two columns only.
      Assert.Equal(2, table.Columns.Count);
      DataRow row = table.NewRow();
      Article article = new Article { Number = 7, Text = "Bolt", Cache = "x" };
      Assert.True(XMLObjectSerializer.SetObjectToDataRow(article, row));
      Assert.Equal(7, row["ART_Number"]);
      // Writing the same values again reports no change.
      Assert.False(XMLObjectSerializer.SetObjectToDataRow(article, row));

      Article back = new Article();
      XMLObjectSerializer.SetDataRowToObject(row, back);
      Assert.Equal(7, back.Number);
      Assert.Equal("Bolt", back.Text);
      // Cache has no column, so it stays null.
      Assert.Null(back.Cache);
    }

    [Fact]
    public void ConvertToAndFormatValue()
    {
      Assert.Equal(12, XMLObjectSerializer.ConvertTo(typeof(int), "12"));
      // An enum converts to its number: Friday is 5.
      Assert.Equal(5, XMLObjectSerializer.ConvertTo(typeof(DayOfWeek), DayOfWeek.Friday));
      Assert.Equal(2.5m, XMLObjectSerializer.ConvertTo(typeof(decimal), 2.5));
      // DBNull passes through unless the third argument is true. With true it gives the type's
      // default: 0 for int, and DateTime.MinValue for a null DateTime.
      Assert.Equal(DBNull.Value, XMLObjectSerializer.ConvertTo(typeof(int), DBNull.Value));
      Assert.Equal(0, XMLObjectSerializer.ConvertTo(typeof(int), DBNull.Value, true));
      Assert.Equal(DateTime.MinValue, XMLObjectSerializer.ConvertTo(typeof(DateTime), null, true));
      // Assert.Throws needs exactly Exception here, not a subclass of it.
      Assert.Throws<Exception>(() => XMLObjectSerializer.ConvertTo(typeof(float), 1));

      Assert.Equal("2026-12-10", XMLObjectSerializer.FormatValue(new DateTime(2026, 12, 10), "yyyy-MM-dd"));
      // A numeric format pads 7 to "007", DBNull gives an empty string, and a string with a
      // numeric format throws.
      Assert.Equal("007", XMLObjectSerializer.FormatValue(7L, "000"));
      Assert.Equal(string.Empty, XMLObjectSerializer.FormatValue(DBNull.Value, "000"));
      Assert.Throws<Exception>(() => XMLObjectSerializer.FormatValue("text", "000"));
    }

    [Fact]
    public void SetObjectFieldChangesOnlyADifferentValueAndInitClassStrings()
    {
      Customer customer = new Customer();
      // String properties become empty, while the public string field Note stays null.
      XMLObjectSerializer.InitClassStrings(customer);
      Assert.Equal(string.Empty, customer.Name);
      Assert.Null(customer.Note);

      Assert.True(XMLObjectSerializer.SetObjectField(customer, "Name", "Meier"));
      Assert.Equal("Meier", customer.Name);
      Assert.False(XMLObjectSerializer.SetObjectField(customer, "Name", "Meier"));
      // CompareObjects returns true when the values differ: null against "x" gives true, and two
      // nulls give false.
      Assert.True(XMLObjectSerializer.CompareObjects(null, "x"));
      Assert.False(XMLObjectSerializer.CompareObjects(null, null));
    }
  }
}
