namespace Dalmemex.Attributes
{
  using System;

  /// <summary>
  /// Prefix of the database fields of a class
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class FieldPrefix : Attribute
  {
    public FieldPrefix(string prefix)
    {
      Prefix = prefix;
    }

    public string Prefix
    {
      get;
      set;
    }
  }

  /// <summary>
  /// Database field of a property, or the property is ignored
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class FieldTranslate : Attribute
  {
    public FieldTranslate()
    {
    }

    public FieldTranslate(string fieldname)
    {
      Fieldname = fieldname;
    }

    public string Fieldname
    {
      get;
      set;
    }

    public bool Ignore
    {
      get;
      set;
    }
  }
}
