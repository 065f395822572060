/*
 * Moves data between objects and XML or binary text, GZip-compressed bytes, DataRows and Windows
 * Forms controls. Controls are bound by their Tag, read as "name" or "name,format". The
 * SetDataToForm overloads push values from a DataRow or an object into controls through
 * SetDataToControl, and the Update methods read them back through GetValueFromControl and
 * ConvertTo, walking into child controls. Object-to-DataRow mapping uses ObjectInfomation, built
 * once per type from its public properties and attributes and kept in a static cache shared by all
 * callers. The compress and serialize methods come in pairs, and each output is meant to be fed to
 * its counterpart.
 */
namespace Dalmemex.Tools
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.IO;
  using System.Runtime.Serialization.Formatters.Binary;
  using System.Text;
  using System.Xml.Serialization;

  public class XMLObjectSerializer
  {

    public static byte[] CompressBytes(byte[] bdata)
    {
      System.IO.MemoryStream msOutput = new System.IO.MemoryStream();
      // leaveOpen is true so that closing the GZip stream leaves msOutput readable for ToArray
      // below.
      System.IO.Compression.GZipStream serializerOutput = new System.IO.Compression.GZipStream(msOutput, System.IO.Compression.CompressionMode.Compress, true);

      serializerOutput.Write(bdata, 0, bdata.Length);
      // Closing before ToArray is required: GZip writes its final block and trailer only on close,
      // so reading msOutput earlier would give truncated data that cannot be decompressed.
      serializerOutput.Close();
      bdata = msOutput.ToArray();

      // The second Close has no effect on a stream that is already closed; it is kept together
      // with the MemoryStream cleanup.
      serializerOutput.Close();
      msOutput.Close();

      return bdata;
    }

    /// <summary>
    /// Its output is what DeCompressBytes(string) expects: GZip first, then Base64.
    /// </summary>
    public static string CompressBytesBase64(byte[] bdata)
    {
      return System.Convert.ToBase64String(CompressBytes(bdata));
    }

    /// <summary>
    /// Reverses CompressBytesBase64 by decoding the Base64 text before decompressing; text that is
    /// not valid Base64 throws a FormatException.
    /// </summary>
    public static byte[] DeCompressBytes(string s)
    {
      return DeCompressBytes(System.Convert.FromBase64String(s));
    }
    public static byte[] DeCompressBytes(byte[] bdata)
    {
      System.IO.MemoryStream msInput = new System.IO.MemoryStream(bdata);
      System.IO.MemoryStream msOutput = new System.IO.MemoryStream();
      System.IO.Compression.GZipStream DeSerializerInput = new System.IO.Compression.GZipStream(msInput, System.IO.Compression.CompressionMode.Decompress);
      // The whole decompressed payload is pulled into msOutput in 1024-byte chunks before it is
      // turned into an array.
      CopyStream(DeSerializerInput, msOutput);

      bdata = msOutput.ToArray();

      DeSerializerInput.Close();
      msInput.Close();
      msOutput.Close();

      return bdata;
    }

    /// <summary>
    /// Copies from the current position of input to the end and returns the byte count. For a
    /// 2500-byte input the reads return 1024, 1024 and 452, then 0, which ends the loop with a
    /// total of 2500.
    /// </summary>
    public static long CopyStream(System.IO.Stream input, System.IO.Stream output)
    {
      byte[] buffer = new byte[1024];
      int len;
      long total = 0;

      do
      {
        len = input.Read(buffer, 0, 1024);
        // A read of 0 means end of stream, so nothing is written for it and the loop condition
        // then stops.
        if (len > 0)
        {
          output.Write(buffer, 0, len);
          total += len;
        }
      } while (len > 0);

      // Output is flushed but not closed, so the caller keeps ownership of both streams.
      output.Flush();

      return total;
    }

    /// <summary>
    /// Serializes an object to an XML-file
    /// </summary>
    public static void SerializeToFile(object o, string strFilename)
    {
      System.IO.StreamWriter sw = null;
      try
      {
        // false truncates an existing file, so a failed write would leave a partial file, which
        // the catch block removes.
        sw = new StreamWriter(strFilename, false);
        XmlSerializer serializer = new XmlSerializer(o.GetType());
        serializer.Serialize(sw, o);
      }
      catch (Exception exc)
      {
        // If the StreamWriter could not even be created, there is no file of ours to delete, so
        // the exception is passed on at once.
        if (sw == null)
          throw exc;
        // The writer has to be closed before File.Delete, because an open handle would block the
        // delete.
        sw.Close();
        sw.Dispose();
        sw = null;

        System.IO.File.Delete(strFilename);
        throw exc;
      }
      finally
      {
        // Reached on success; after a failure sw was already set to null, so nothing is closed
        // twice.
        if (sw != null)
          sw.Close();
      }
    }

    /// <summary>
    /// Serialize an Object as Binary
    /// </summary>
    public static byte[] BinSerialize(object o)
    {
      // The object graph must be marked serializable for BinaryFormatter, or Serialize throws.
      System.IO.MemoryStream ms = new MemoryStream();
      BinaryFormatter bf = new BinaryFormatter();
      bf.Serialize(ms, o);
      return ms.ToArray();
    }

    /// <summary>
    /// Pipeline: BinaryFormatter bytes, then GZip, then Base64 text; BinDeSerializeCompress runs
    /// the same steps in reverse.
    /// </summary>
    public static string BinSerializeCompress(object o)
    {

        return CompressBytesBase64(XMLObjectSerializer.BinSerialize(o));
    }

    /// <summary>
    /// DeSerialize an Object as Binary
    /// </summary>
    public static object BinDeSerialize(byte[] bdata)
    {
      System.IO.MemoryStream ms = new MemoryStream(bdata);
      BinaryFormatter bf = new BinaryFormatter();
      return bf.Deserialize(ms);
    }

    /// <summary>
    /// Undoes BinSerializeCompress: Base64 decode, GZip decompress, then BinaryFormatter
    /// deserialize into an object the caller has to cast.
    /// </summary>
    public static object BinDeSerializeCompress(string s)
    {
      System.Byte[] bdata = System.Convert.FromBase64String(s);
      bdata = XMLObjectSerializer.DeCompressBytes(bdata);
      return BinDeSerialize(bdata);
    }


    /// <summary>
    /// Serialize an Object as XML
    /// </summary>
    public static string Serialize(object o)
    {
      MemoryStream ms = new MemoryStream();
      XmlSerializer serializer = new XmlSerializer(o.GetType());
      // XmlSerializer writes encoded bytes to the stream; they are turned back into text with
      // Encoding.Default below, and DeSerialize(Type, string) uses the same encoding to reverse
      // this.
      serializer.Serialize(ms, o);
      string srXMLData = System.Text.Encoding.Default.GetString(ms.ToArray());
      ms.Close();

      // Any characters before the first '<', such as a byte-order mark decoded as text, are cut
      // off so that the string starts at the XML declaration.
      int ix = srXMLData.IndexOf("<");

      if (ix > -1)
        srXMLData = srXMLData.Substring(ix, srXMLData.Length - ix);


      return srXMLData;
    }

    /// <summary>
    /// Serialiert das Object Direkt in den Stream
    /// </summary>
    public static void Serialize(object o, Stream s)
    {
      // The bytes come from the string form with Encoding.Default, so they match what
      // DeSerialize(Type, Stream) can read only when both sides agree on that encoding.
      byte[] bdata = System.Text.Encoding.Default.GetBytes(XMLObjectSerializer.Serialize(o));
      s.Write(bdata, 0, bdata.Length);
      // The stream is flushed but left open for the caller.
      s.Flush();
    }

    /// <summary>
    /// Deserializes an XML.file into an object
    /// </summary>
    public static object DeSerializeFromFile(System.Type t, string strFilename)
    {
      object tyObject = null;

      // The reader is opened before the try, so a missing or locked file throws straight to the
      // caller without reaching the finally.
      StreamReader sr = new StreamReader(strFilename);
      try
      {
        XmlSerializer serializer = new XmlSerializer(t);
        tyObject = serializer.Deserialize(sr);
      }
      catch (Exception exc)
      {
        throw exc;
      }
      finally
      {
        // Closes the file whether deserializing succeeds or throws.
        sr.Close();
      }

      return tyObject;
    }


    /// <summary>
    /// Counterpart of Serialize(object): null or empty text yields null, otherwise the text is
    /// encoded with Encoding.Default and parsed as type t.
    /// </summary>
    public static object DeSerialize(Type t, string s)
    {
      object o = null;
      if (!string.IsNullOrEmpty(s))
      {
        MemoryStream ms = new MemoryStream(System.Text.Encoding.Default.GetBytes(s));
        XmlSerializer serializer = new XmlSerializer(t);
        o = serializer.Deserialize(ms);
        ms.Close();
      }
      return o;
    }
    /// <summary>
    /// Reads from the current position of s and leaves the stream open; the result has to be cast
    /// to t by the caller.
    /// </summary>
    public static object DeSerialize(Type t, Stream s)
    {
      XmlSerializer serializer = new XmlSerializer(t);
      object oo = serializer.Deserialize(s);
      return oo;
    }

    /// <summary>
    /// Daten aus dem Form in das Object schreiben
    /// </summary>
    /// <param name="cc">Form.Controls</param>
    /// <param name="o">Objekt das Aktualisiert werden soll</param>
    /// <returns>has data Changed</returns>
    public static bool UpdateDataToObject(System.Windows.Forms.Control.ControlCollection cc, object o)
    {
      // Writes control values back into the public fields or properties named by each control's
      // Tag and reports whether any value differed from what was there.
      System.Reflection.FieldInfo fi;
      System.Reflection.PropertyInfo pi;
      string fieldName;
      object oRead;
      object oWrite;
      bool doUpdate = false;

      for (int i = 0; i < cc.Count; i++)
      {
        // Only string Tags that are not blank count as bindings; other controls are searched for
        // tagged children in the else branch below.
        if (cc[i].Tag != null && cc[i].Tag.GetType() == typeof(string) && db.GetString(cc[i].Tag).Trim().Length > 0)
        {
          // For a Tag of "Price,n2" only "Price" is used here; the format part matters only when
          // displaying.
          fieldName = cc[i].Tag.ToString().Trim().Split(',')[0].Trim();
          // A public field with the name wins over a property with the same name.
          fi = o.GetType().GetField(fieldName);
          if (fi == null)
          {
            pi = o.GetType().GetProperty(fieldName);
            if (pi != null)
            {
              oRead = o.GetType().InvokeMember(pi.Name, System.Reflection.BindingFlags.GetProperty, null, o, null);
              // true makes ConvertTo convert even null or DBNull instead of returning
              // DBNull.Value, so the property always receives a value of its own type.
              oWrite = ConvertTo(pi.PropertyType, GetValueFromControl(cc[i]), true);
              // CompareObjects returns true when the string forms differ, so the property is set
              // only on a real change.
              if (CompareObjects(oRead, oWrite))
              {
                doUpdate = true;
                pi.SetValue(o, oWrite, null);
              }

            }
          }
          else
          {
            // Unlike the property path, a field is always assigned; doUpdate still records only
            // whether the value changed.
            oWrite = ConvertTo(fi.FieldType, GetValueFromControl(cc[i]));
            doUpdate |= CompareObjects(fi.GetValue(o), oWrite);
            fi.SetValue(o, oWrite);
          }
        }
        else if (cc[i].Controls.Count > 0)
        {
          // Children are visited only when this control has no usable Tag, so tagged containers
          // are not searched further.
          doUpdate |= UpdateDataToObject(cc[i].Controls, o);
        }
      }

      return doUpdate;
    }

    /// <summary>
    /// Daten aus dem Form in das DataRow schreiben
    /// </summary>
    /// <param name="cc">Form.Controls</param>
    /// <param name="dr">DataRow</param>
    public static void UpdateDataToDataRow(System.Windows.Forms.Control.ControlCollection cc, DataRow dr)
    {
      // A deleted row cannot be read or written, so it is skipped like a missing one.
      if (dr == null || dr.RowState == DataRowState.Deleted)
        return;

      string fieldName;
      string[] fndata;
      object oData;
      for (int i = 0; i < cc.Count; i++)
      {
        // db.GetString is applied to the Tag here, so this check also runs for controls whose Tag
        // is null.
        if (db.GetString(cc[i].Tag).Trim().Length > 0)
        {
          fieldName = cc[i].Tag.ToString().Trim();
          if (fieldName.Contains(","))
          {
            fndata = fieldName.Split(',');
            fieldName = fndata[0].Trim();
          }

          // Tags naming no column of the row's table are ignored.
          if (dr.Table.Columns.Contains(fieldName))
          {
            oData = ConvertTo(dr.Table.Columns[fieldName].DataType, XMLObjectSerializer.GetValueFromControl(cc[i]));
            // Values are compared through db.GetString so that the row is written, and its
            // RowState changed, only when the text form differs.
            if (db.GetString(dr[fieldName]) != db.GetString(oData))
              dr[fieldName] = oData;
          }
        }
        // Unlike UpdateDataToObject, children are always visited, tagged or not.
        if (cc[i].Controls.Count > 0)
          UpdateDataToDataRow(cc[i].Controls, dr);
      }
    }

    /// <summary>
    /// Setzt die Daten aus dem DataRow im die Controls
    /// </summary>
    public static void SetDataToForm(System.Windows.Forms.Control.ControlCollection cc, DataRow dr)
    {
      object oData;
      // Set outside the loop so that the wrapped exception below can name the last tag being
      // processed.
      string fieldname = string.Empty;
      string[] fndata;
      string formatoption;
      int DBDmaxlen = 0;

      try
      {
        for (int i = 0; i < cc.Count; i++)
        {
          if (db.GetString(cc[i].Tag).Trim().Length > 0)
          {
            formatoption = null;
            fieldname = cc[i].Tag.ToString().Trim();
            if (fieldname.Contains(","))
            {
              fndata = fieldname.Split(',');
              fieldname = fndata[0].Trim();
              // The format part is the text after the first comma, taken without trimming; with
              // more commas, only the second piece is used.
              formatoption = fndata[1]; // Format setting from attr field!!!
            }

            oData = null;
            if (dr.Table.Columns.Contains(fieldname))
            {
              oData = dr[fieldname];
              // DataColumn.MaxLength is -1 when no limit is set, so only a real column limit is
              // copied to a TextBox.
              DBDmaxlen = dr.Table.Columns[fieldname].MaxLength;
              if (DBDmaxlen > -1)
              {
                System.Windows.Forms.TextBox txtCtrl = cc[i] as System.Windows.Forms.TextBox;
                if (txtCtrl != null)
                  txtCtrl.MaxLength = DBDmaxlen;
              }
            }
            // oData stays null when there is no matching column. A DBNull cell is not null, so it
            // still reaches SetDataToControl.
            if (oData != null)
            {
              if (formatoption != null)
                oData = FormatValue(oData, formatoption);

              SetDataToControl(cc[i], oData);
            }
          }
          if (cc[i].Controls.Count > 0)
            SetDataToForm(cc[i].Controls, dr);
        }
      }
      catch (Exception exc)
      {
        // Any failure while filling, including one from a nested container, is wrapped with the
        // field name and the original as inner exception.
        throw new Exception("Setzen von " + fieldname + " nicht möglich!", exc);
      }

    }

    /// <summary>
    /// Setzte die daten aus dem Objekt in die Controls
    /// </summary>
    public static void SetDataToForm(System.Windows.Forms.Control.ControlCollection cc, object o)
    {
      object oData;
      System.Reflection.FieldInfo fi;
      System.Reflection.PropertyInfo pi;
      string fieldname;
      string[] fndata;
      string formatoption;

      for (int i = 0; i < cc.Count; i++)
      {
        if (db.GetString(cc[i].Tag).Trim().Length > 0)
        {
          formatoption = null;
          fieldname = cc[i].Tag.ToString().Trim();
          if (fieldname.Contains(","))
          {
            fndata = fieldname.Split(',');
            fieldname = fndata[0].Trim();
            formatoption = fndata[1]; // Format setting from attr field!!!
          }

          oData = null;
          // Fields are looked up before properties, the same order as in UpdateDataToObject.
          fi = o.GetType().GetField(fieldname);
          if (fi != null)
          {
            oData = fi.GetValue(o);
          }
          else
          {
            pi = o.GetType().GetProperty(fieldname);
            if (pi != null)
            {
              // Enum properties are passed on as int, which SetDataToControl sends to a ComboBox
              // as SelectedValue; enum fields are not converted this way.
              if (pi.PropertyType.BaseType == typeof(System.Enum))
                oData = Convert.ToInt32(pi.GetValue(o, null));
              else
                oData = pi.GetValue(o, null);
            }
          }
          // A null value leaves the control unchanged, so a null string property does not clear a
          // TextBox.
          if (oData != null)
          {
            if (formatoption != null)
              oData = FormatValue(oData, formatoption);

            SetDataToControl(cc[i], oData);
          }
        }
        if (cc[i].Controls.Count > 0)
          SetDataToForm(cc[i].Controls, o);
      }
    }

    /// <summary>
    /// Format the Value of the object to fit DB String data order
    /// </summary>
    public static string FormatValue(object o, string keyformat)
    {
      string r = string.Empty;
      // Null and DBNull give an empty string instead of throwing.
      if (o != null && o != System.DBNull.Value)
      {
        // Only double, decimal, int, long and DateTime can be formatted; any other type, string
        // included, throws, so a format part in a Tag must only be used on such fields.
        if (o is double || o is decimal)
          r = db.GetDouble(o).ToString(keyformat);
        else
          if (o is int || o is long)
            r = db.GetInt(o).ToString(keyformat);
          else
            if (o is DateTime)
              r = db.GetDateTime(o).ToString(keyformat);
            else
              throw new Exception("FormatValue " + o.GetType().Name + " nicht Implementiert!");
      }

      return r;
    }

    /// <summary>
    /// Wandelt die angegeben Daten in den ZielTYP Um
    /// </summary>
    public static object ConvertTo(System.Type t, object p)
    {
      return ConvertTo(t, p, false);
    }

    /// <summary>
    /// With dontallowDBNull false, null or DBNull input returns DBNull.Value. With true, conversion
    /// runs on the input as given. For example, (typeof(int), DBNull.Value, false) gives
    /// DBNull.Value, while (typeof(decimal), x, any) goes through db.GetDouble and then
    /// Convert.ToDecimal.
    /// </summary>
    public static object ConvertTo(System.Type t, object p, bool dontallowDBNull)
    {
      if (dontallowDBNull || (p != null && p != System.DBNull.Value))
      {
        if (t == typeof(string))
          return db.GetString(p);
        else
          if (t == typeof(int) || t.BaseType == typeof(System.Enum))
            return db.GetInt(p);
          else
            if (t == typeof(long))
              return db.GetLong(p);
            else
              if (t == typeof(double))
                return db.GetDouble(p);
              else
                if (t == typeof(DateTime))
                  return db.GetDateTime(p);
                else
                  if (t == typeof(decimal))
                    return Convert.ToDecimal(db.GetDouble(p));
                  else
                    if (t == typeof(bool))
                      return db.GetBool(p);
                    else
                      if (t == typeof(string[]))
                        return p;
                      else
                        if (t == typeof(byte))
                          return db.GetByte(p);
                        else
                          throw new Exception("ConvertTO: " + t.Name + " is not Immplemented!");
      }

      return System.DBNull.Value;
    }

    /// <summary>
    /// Setzt die Daten aus dem DataRow in das Object
    /// </summary>
    public static void SetDataRowToObject(DataRow dr, object dest)
    {
      // Every mapped property found in the row's columns is set by name, so those properties must
      // be public and writable.
      Type destType = dest.GetType();
      ObjectInfomation oi = GetObjectDefinition(dest.GetType());

      for (int fi = 0; fi < oi.Fields.Count; fi++)
      {
        ObjectData f = oi.Fields[fi];
        // Columns that are missing or hold DBNull are skipped, and the property keeps its current
        // value.
        if (dr.Table.Columns.Contains(f.DBField) && dr[f.DBField] != DBNull.Value)
        {
          object value = ConvertTo(f.Typ, dr[f.DBField]);

          destType.InvokeMember(f.Name, System.Reflection.BindingFlags.SetProperty, null, dest, new object[] { value });
        }
      }
    }

    /// <summary>
    /// Aktualisiert den DataRow aus den daten des Objekts
    /// </summary>
    public static bool SetObjectToDataRow(object dest, DataRow dr)
    {
      Type destType = dest.GetType();
      bool update = false;

      ObjectInfomation oi = GetObjectDefinition(dest.GetType());

      for (int fi = 0; fi < oi.Fields.Count; fi++)
      {
        ObjectData f = oi.Fields[fi];
        if (dr.Table.Columns.Contains(f.DBField))
        {
          // Reads each mapped property and writes it only if object.Equals says it differs from
          // the cell; for example, an int cell 5 and a long property 5 count as different and are
          // written, while int 5 and int 5 are not.
          object value = destType.InvokeMember(f.Name, System.Reflection.BindingFlags.GetProperty, null, dest, null);
          if (!object.Equals(dr[f.DBField], value))
          {
            dr[f.DBField] = value;
            update = true;
          }
        }
      }

      // true means at least one cell was assigned, which also changes the row's RowState.
      return update;
    }

    /// <summary>
    /// Generiert den einen DataTable mit den Feldfestlegungen aus dem gegebenen Typen
    /// </summary>
    public static System.Data.DataTable GetTableFromType(System.Type t)
    {
      // Columns are named by DBField, so prefixes and FieldTranslate names apply, and they are
      // typed with each property's own type; ignored properties get no column.
      ObjectInfomation oi = GetObjectDefinition(t);
      DataTable tb = new DataTable(t.Name);

      foreach (ObjectData f in oi.Fields)
        tb.Columns.Add(f.DBField, f.Typ);

      return tb;
    }


    public static void InitClassStrings(object ox)
    {
      // GetProperties includes public static properties too, and each string one found is set to
      // an empty string.
      foreach (System.Reflection.PropertyInfo pi in ox.GetType().GetProperties())
      {
        if (pi.PropertyType == typeof(string))
          pi.SetValue(ox, string.Empty, null);
      }
    }

    /// <summary>
    /// Vergleicht das Objektfeld mit dem newvalue
    /// es wird nur aktualisiert wenn die daten unterschledich sind
    /// </summary>
    /// <param name="desobjt">Zielobjekt</param>
    /// <param name="fieldname">Feld das mit std Reflection gesucht wird</param>
    /// <param name="newvalue">Neuer wert</param>
    public static bool SetObjectField(object desobjt, string fieldname, object newvalue)
    {
      // Sets a public property by name only when its string form changes and returns whether it
      // was set; the property has to be both readable and writable.
      bool ret = false;
      object orgvalue = desobjt.GetType().InvokeMember(fieldname, System.Reflection.BindingFlags.GetProperty, null, desobjt, null);

      ret = CompareObjects(orgvalue, newvalue);

      if (ret)
        desobjt.GetType().InvokeMember(fieldname, System.Reflection.BindingFlags.SetProperty, null, desobjt, new object[] { newvalue });

      return ret;
    }

    /// <summary>
    /// Vergleicht 2 Objekte
    /// </summary>
    public static bool CompareObjects(object orgvalue, object newval)
    {
      // Returns true when the values differ, comparing ToString results. For example, 5 and "5"
      // give false, null and null give false, and null and "" give true because only one side is
      // null.
      bool ret = false;
      if (orgvalue != null && newval != null)
        ret = !(orgvalue.ToString().CompareTo(newval.ToString()) == 0);
      else if (orgvalue != null || newval != null)
        ret = true;

      return ret;
    }



    /// <summary>
    /// Erstellte einen tife Kopie des Objectes
    /// </summary>
    public static object CloneObject(object obj)
    {
      Type t = obj.GetType();
      string s = XMLObjectSerializer.Serialize(obj);
      return XMLObjectSerializer.DeSerialize(t, s);
    }


    /// <summary>
    /// Cache of ObjectInfomation keyed by the type's full name, shared across all callers for the
    /// life of the process.
    /// </summary>
    private static System.Collections.Hashtable httranscache = new System.Collections.Hashtable();
    public static ObjectInfomation GetObjectDefinition(Type t)
    {
      // The lookup key and the key used by Add below are the same string, because the constructor
      // sets Name to t.FullName.
      ObjectInfomation oi = httranscache[t.FullName] as ObjectInfomation;

      if (oi == null)
      {
        // Built at most once per type name on a single thread; later calls reuse the same
        // instance, so changes to its Fields are seen by every caller.
        oi = new ObjectInfomation(t);
        httranscache.Add(oi.Name, oi);
      }
      return oi;
    }



    #region Internal

    /// <summary>
    /// Setzt die Daten d auf das Control, erkennt den Typ automatisch
    /// </summary>
    static void SetDataToControl(System.Windows.Forms.Control control, object p)
    {
      Type typ = control.GetType();

      // Control types are checked in a fixed order; each branch returns, so the first match
      // decides how the value is shown.
      if (control is System.Windows.Forms.CheckBox)
      {
        try
        {
          // Errors while setting Checked are swallowed, so a value that cannot be read as bool
          // leaves the CheckBox unchanged.
          typ.InvokeMember("Checked", System.Reflection.BindingFlags.SetProperty, null, control, new object[] { db.GetBool(p) });
        }
        catch
        {
        }
        return;
      }
      else if (control is System.Windows.Forms.NumericUpDown)
      {
        System.Windows.Forms.NumericUpDown cb = control as System.Windows.Forms.NumericUpDown;
        cb.Value = db.GetDecimal(p);
        return;
      }
      else if (control is System.Windows.Forms.ComboBox)
      {
        System.Windows.Forms.ComboBox txt = control as System.Windows.Forms.ComboBox;
        // DBNull selects the first item when there is one; an int value is set as SelectedValue
        // only when the list has items, and anything else is set as text through db.GetString.
        if (p == System.DBNull.Value && txt.Items.Count > 0)
          txt.SelectedIndex = 0;
        else
          if (p.GetType() == typeof(Int32))
          {
            if (txt.Items.Count > 0)
              txt.SelectedValue = db.GetInt(p);
          }
          else
            txt.SelectedValue = db.GetString(p);

        return;
      }
      else if (control is System.Windows.Forms.ListBox)
      {
        if (p.GetType() == typeof(string[]))
          ((System.Windows.Forms.ListBox)control).Items.AddRange((string[])p);
        return;
      }

      if (control is System.Windows.Forms.Label)
      {
        System.Windows.Forms.Label lb = control as System.Windows.Forms.Label;

        // Double values on a Label are shown with the "n2" format, and any other value as text.
        if (p.GetType() == typeof(double))
          lb.Text = db.GetDouble(p).ToString("n2");
        else
          lb.Text = db.GetString(p);

        return;
      }

      if (typ.Name == "nxTextBoxDateTimePicker")
      {
        // The control's own MinDate is used as the fallback that db.GetDateTime receives for this
        // type, which is matched by name without a compile-time reference.
        DateTime mindate = db.GetDateTime(typ.InvokeMember("MinDate", System.Reflection.BindingFlags.GetProperty, null, control, null));

        typ.InvokeMember("Value", System.Reflection.BindingFlags.SetProperty, null, control, new object[] { db.GetDateTime(p, mindate) });
      }

      else
        // System.Windows.Forms.DateTimePicker

        if (typ.FullName.ToLower() == "system.windows.forms.datetimepicker")
        {
          System.Windows.Forms.DateTimePicker tmp = control as System.Windows.Forms.DateTimePicker;
          if (tmp != null)
          {
            DateTime td = db.GetDateTime(p, DateTime.MinValue);
            // DateTime.MinValue is below the range a DateTimePicker accepts, so an empty or
            // unreadable date is shown as 1 January 1900 instead.
            if (td != DateTime.MinValue)
              tmp.Value = td;
            else
              tmp.Value = new DateTime(1900, 1, 1);
          }
        }
        else if (typ.FullName == "Janus.Windows.CalendarCombo.CalendarCombo")
        {
          // DBNull is shown as an empty date through IsNullDate; a date that cannot be read is
          // replaced by the current time.
          if (p == System.DBNull.Value)
          {
            typ.InvokeMember("IsNullDate", System.Reflection.BindingFlags.SetProperty, null, control, new object[] { true });
            return;
          }
          DateTime td = db.GetDateTime(p, DateTime.MinValue);
          if (td == DateTime.MinValue)
            td = DateTime.Now;

          typ.InvokeMember("Value", System.Reflection.BindingFlags.SetProperty, null, control, new object[] { td });
        }

        else

          if ((control is System.Windows.Forms.TextBox) || (control is System.Windows.Forms.MaskedTextBox))
          {
            typ.InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, control, new object[] { db.GetString(p) });
          }
          else
            try
            {
              try
              {
                // Any other control must have a settable property named Value; otherwise the error
                // is rethrown with the control type name.
                typ.InvokeMember("Value", System.Reflection.BindingFlags.SetProperty, null, control, new object[] { p });
              }
              catch (Exception exx)
              {
                throw new Exception("ERROR SetDataToControl Missing Value " + typ.Name + "\r\n" + exx.Message);
              }

            }
            catch (Exception e1)
            {
              throw e1;
            }



      return;

    }



    /// <summary>
    /// Die Daten aus den Datenfeldern lesen und als DBtypen zurückliefern
    /// </summary>
    static object GetValueFromControl(System.Windows.Forms.Control control)
    {
      // Stays null for a CheckBox only if it is not a CheckBox; it stays null for a ComboBox with
      // nothing selected and for an empty calendar date, and the Update methods then convert that
      // null.
      object o = null;

      if (control is System.Windows.Forms.CheckBox)
      {
        System.Windows.Forms.CheckBox tmpd = control as System.Windows.Forms.CheckBox;
        o = tmpd.Checked;
      }
      else if (control is System.Windows.Forms.ListBox)
      {
        System.Windows.Forms.ListBox tmpd = control as System.Windows.Forms.ListBox;
        o = new string[tmpd.Items.Count];
        // CopyTo into a string[] works only when every item is a string.
        tmpd.Items.CopyTo((string[])o, 0);
      }
      else
        if (control is System.Windows.Forms.ComboBox)
        {
          System.Windows.Forms.ComboBox tmpd = control as System.Windows.Forms.ComboBox;

          // SelectedValue is the bound value when the ComboBox has a ValueMember; without one it
          // is the selected item.
          o = tmpd.SelectedValue;
        }

        else
          if (control is System.Windows.Forms.Label)
          {
            System.Windows.Forms.Label tmpd = control as System.Windows.Forms.Label;
            o = tmpd.Text;
          }

          else
            if (control is System.Windows.Forms.TextBox)
            {
              System.Windows.Forms.TextBox tmpd = control as System.Windows.Forms.TextBox;
              o = tmpd.Text;
            }
            else
              if (control is System.Windows.Forms.MaskedTextBox)
              {            
                System.Windows.Forms.MaskedTextBox tmpd = control as  System.Windows.Forms.MaskedTextBox;
                o = tmpd.Text;
              }
              else
                if (control.GetType().FullName == "Janus.Windows.CalendarCombo.CalendarCombo")
                {
                  // An empty date reads back as null, matching how SetDataToControl writes DBNull
                  // to this control.
                  bool isNullDate = Convert.ToBoolean(control.GetType().InvokeMember("IsNullDate", System.Reflection.BindingFlags.GetProperty, null, control, null));
                  if (!isNullDate)
                    o = control.GetType().InvokeMember("Value", System.Reflection.BindingFlags.GetProperty, null, control, null);
                }
                else
                  o = control.GetType().InvokeMember("Value", System.Reflection.BindingFlags.GetProperty, null, control, null);

      // die anderen werden über die reflexxion abgefragt.

      return o;
    }

    #endregion Internal


    #region Public Subs

    /// <summary>
    /// Objekt-Info
    /// </summary>
    public class ObjectInfomation
    {
      /// <summary>
      /// Lowercased-name index over Fields, built on the first GetDBField call; changes to Fields
      /// made after that are not seen.
      /// </summary>
      System.Collections.Hashtable htfields;

      public ObjectInfomation()
      {
        Name = string.Empty;
        Fields = new List<ObjectData>();
        DBPrefix = string.Empty;
      }

      /// <summary>
      /// erstellt die Infos zum Type
      /// </summary>
      public ObjectInfomation(System.Type desttyp)
        : this()
      {
        Name = desttyp.FullName;
        string dbfieldname;

        // A FieldPrefix attribute on the type is put in front of every column name that has no
        // explicit FieldTranslate name.
        Dalmemex.Attributes.FieldPrefix fp = Attribute.GetCustomAttribute(desttyp, typeof(Dalmemex.Attributes.FieldPrefix)) as Dalmemex.Attributes.FieldPrefix;
        if (fp != null)
        {
          DBPrefix = fp.Prefix;
        } // Attribute Prefix!!!      

        System.Reflection.PropertyInfo[] pi = desttyp.GetProperties();
        Dalmemex.Attributes.FieldTranslate ft;

        for (int fi = 0; fi < pi.Length; fi++)
        {
          ft = Attribute.GetCustomAttribute(pi[fi], typeof(Dalmemex.Attributes.FieldTranslate)) as Dalmemex.Attributes.FieldTranslate;
          if (ft != null)
          {
            // Properties marked Ignore get no entry, so they take no part in row mapping or in
            // GetTableFromType.
            if (ft.Ignore)
              continue;
            dbfieldname = ft.Fieldname;
          }
          else
            dbfieldname = this.DBPrefix + pi[fi].Name;

          this.Fields.Add(new ObjectData(pi[fi].Name, dbfieldname, pi[fi].PropertyType));
        }
      }

      public string Name
      {
        get;
        set;
      }

      public string DBPrefix
      {
        get;
        set;
      }

      public List<ObjectData> Fields
      {
        get;
        set;
      }

      /// <summary>
      /// Looks up a column name by property name, ignoring case, and returns null for unknown
      /// names; property names that differ only by case make the first call throw in Hashtable.Add.
      /// </summary>
      public string GetDBField(string name)
      {
        if (htfields == null)
        {
          htfields = new System.Collections.Hashtable();
          foreach (ObjectData od in this.Fields)
          {
            htfields.Add(od.Name.ToLower(), od);
          }
        }

        ObjectData o = htfields[name.ToLower()] as ObjectData;

        if (o != null)
          return o.DBField;

        return null;

      }
    }

    /// <summary>
    /// Daten-Info für das Objekt
    /// </summary>
    public class ObjectData
    {
      /// <summary>
      /// Links a property Name to its column name DBField and the property type Typ that ConvertTo
      /// and DataTable columns use.
      /// </summary>
      public ObjectData(string name, string dbfield, System.Type t)
      {
        Name = name;
        DBField = dbfield;
        Typ = t;
      }
      public string Name
      {
        get;
        set;
      }
      public string DBField
      {
        get;
        set;
      }
      public System.Type Typ
      {
        get;
        set;
      }
    }

    #endregion Public Subs
  }
}
