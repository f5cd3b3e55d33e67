/*
 * Copies an object's instance fields into another object of the same type by reflection, recursing
 * into nested objects. DeepCopyObject picks a rule for each field from its declared type. Value
 * types, strings and Color are assigned directly. Arrays and lists are copied element by element.
 * Other references are shared, cloned, left alone for delegates, or copied recursively into a
 * reused or newly created instance. NewCopiedSimpleObject duplicates single elements and calls
 * back into DeepCopyObject for class elements, and a null source field leaves the destination's
 * value in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using NorleriaDefines;
using TaldaZo.Properties;

namespace TaldaZo
{
  public class DeepCopyUtil
  {
    /// <summary>
    /// Returns a separate copy of one element. Value types and Color come back as the same boxed
    /// value, and images are re-encoded. Other classes are built with their parameterless
    /// constructor and then filled by DeepCopyObject, so Activator throws when a class has no such
    /// constructor.
    /// </summary>
    private static object NewCopiedSimpleObject(object srcObject)
    {
      Type tp = srcObject.GetType();
      object dstObject = null;

      string fname = tp.ToString();
      Image img = srcObject as Image;

      if ((!tp.IsClass) || (fname == "System.Drawing.Color"))
      {
        dstObject = Activator.CreateInstance(tp);
        dstObject = srcObject;
      }
      else
      {
        if (fname == "System.String")
        {
          string str = srcObject as String;
          return str.Substring(0);
        }

        if (img != null)
        {
          MemoryStream MemStm = new MemoryStream();
          // Saving in RawFormat and reloading from the rewound stream gives an image that shares
          // no state with the source; an image made in memory has no encoder of its own and goes
          // through PNG.
          img.Save(MemStm, img.RawFormat.Equals(ImageFormat.MemoryBmp) ? ImageFormat.Png : img.RawFormat);
          MemStm.Position = 0;

          dstObject = Image.FromStream(MemStm);
        }
        else if (tp.IsClass)
        {
          dstObject = Activator.CreateInstance(tp);
          DeepCopyUtil.DeepCopyObject(srcObject, dstObject);
        }
      }
      return dstObject;
    }

    /// <summary>
    /// Compares the runtime type names and returns without copying when they differ, so a reused
    /// destination of another subclass stays as it was. GetFields does not return private fields
    /// declared in base classes, so those are never copied.
    /// </summary>
    public static void DeepCopyObject(object srcObject, object dstObject)
    {
      Type stp = srcObject.GetType();
      Type dtp = dstObject.GetType();

      if (stp.ToString() != dtp.ToString())
      {
        return;
      }

      FieldInfo[] srcFields = stp.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
      FieldInfo[] dstFields = dtp.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

      int dstFieldsCount = dstFields.Length;

      foreach (FieldInfo fi in srcFields)
      {
        string sftName = fi.FieldType.ToString();

        // Assigning a struct copies it by value, and a string cannot be changed, so plain
        // assignment keeps the copy separate. A null source value leaves the destination field
        // untouched.
        if ((!fi.FieldType.IsClass && !fi.FieldType.IsInterface) || (sftName == "System.String") || (sftName == "System.Drawing.Color"))
        {
          object oVal = fi.GetValue(srcObject);
          if (oVal != null)
          {
            for (int i = 0; i < dstFieldsCount; ++i)
            {
              if (dstFields[i].Name == fi.Name)
              {
                dstFields[i].SetValue(dstObject, oVal);
                break;
              }
            }
          }
          continue;
        }

        if (fi.FieldType.IsArray)
        {
          Array srcArray = null;
          Array dstArray = null;

          Type tp = null;

          string fName = null;

          object obj = fi.GetValue(srcObject);

          if (obj != null)
          {
            srcArray = obj as Array;
          }

          if (srcArray != null)
          {
            srcArray = obj as Array;
            tp = fi.FieldType.GetElementType();
          }

          // tp is set only when the source array exists, so a null array leaves the destination
          // field unchanged. Only ranks one and two are handled; any higher rank throws.
          if (tp != null)
          {
            fName = tp.ToString();

            int rank = srcArray.Rank;

            if (rank == 1)
            {
              dstArray = Array.CreateInstance(tp, srcArray.Length);
            }
            else
            {
              if (rank == 2)
              {
                // For a source made as new T[3,4], col is 3 and row is 4, which gives a
                // destination of the same shape.
                int col = srcArray.GetUpperBound(0) + 1;
                int row = srcArray.GetUpperBound(1) + 1;

                dstArray = Array.CreateInstance(tp, col, row);
              }
              else
              {
                string vError = Resources.ERR_XML_LOAD_ARRAY_DIM;
                throw new ApplicationException(vError);
              }
            }
          }

          if (dstArray != null)
          {
            if ((!tp.IsClass) || (fName == "System.String") || (fName == "System.Drawing.Color"))
            {
              // Using the total Length also fills a two dimensional array, because both arrays
              // have the same shape and element order.
              Array.ConstrainedCopy(srcArray, 0, dstArray, 0, srcArray.Length);
            }
            else
            {
              int idx = 0;
              foreach (object simObj in srcArray)
              {
                object tmpObj = null;

                if (simObj != null)
                {
                  tmpObj = NewCopiedSimpleObject(simObj);
                }
                if (tmpObj != null)
                {
                  // foreach walks a two dimensional array row by row, so idx maps back to its row
                  // and column.
                  if (dstArray.Rank == 2)
                  {
                    dstArray.SetValue(tmpObj, idx / dstArray.GetLength(1), idx % dstArray.GetLength(1));
                  }
                  else
                  {
                    dstArray.SetValue(tmpObj, idx);
                  }
                }
                idx++;
              }
            }

            for (int i = 0; i < dstFieldsCount; ++i)
            {
              if (dstFields[i].Name == fi.Name)
              {
                dstFields[i].SetValue(dstObject, dstArray);
                break;
              }
            }
          }
        }
        else
        {
          if (fi.FieldType.IsClass)
          {
            // A List<string> field has the type name
            // System.Collections.Generic.List`1[System.String], which contains Generic.List. A new
            // list of the declared type is then created and refilled.
            if ((sftName.IndexOf("Generic.List") >= 0) || (sftName == "System.Collections.ArrayList"))
            {
              object obj = fi.GetValue(srcObject);

              IList srcList = obj as IList;

              object newObj = Activator.CreateInstance(fi.FieldType);

              IList dstList = newObj as IList;

              if (dstList == null || srcList == null)
              {
                continue;
              }

              // A null element stays null in its place, as in the array copy above.
              foreach (object simObj in srcList)
              {
                object tmpObj = null;
                if (simObj != null)
                {
                  tmpObj = NewCopiedSimpleObject(simObj);
                }
                dstList.Add(tmpObj);
              }

              for (int i = 0; i < dstFieldsCount; ++i)
              {
                if (dstFields[i].Name == fi.Name)
                {
                  dstFields[i].SetValue(dstObject, dstList);
                  break;
                }
              }

              continue;
            }
          }

          // Only a field whose declared type is exactly Image takes this path. A null image leaves
          // the destination field as it was.
          if (sftName == "System.Drawing.Image")
          {
            object obj = fi.GetValue(srcObject);

            Image img = obj as Image;
            if (img != null)
            {
              object newObj = DeepCopyUtil.NewCopiedSimpleObject(obj);

              for (int i = 0; i < dstFieldsCount; ++i)
              {
                if (dstFields[i].Name == fi.Name)
                {
                  dstFields[i].SetValue(dstObject, newObj);
                  break;
                }
              }
            }
          }
          else if (fi.FieldType.IsClass || fi.FieldType.IsInterface)
          {
            object eleObj = fi.GetValue(srcObject);

            if (eleObj != null)
            {
              for (int i = 0; i < dstFieldsCount; ++i)
              {
                if (dstFields[i].Name != fi.Name)
                {
                  continue;
                }
                
                // The checks run in this order. IDoNotDeepCopy shares the reference, ICreateAble
                // supplies its own copy, and a delegate keeps whatever the destination already
                // held.
                if (eleObj is IDoNotDeepCopy)
                {
                  dstFields[i].SetValue(dstObject, eleObj);
                }
                else if (eleObj is ICreateAble)
                {
                  object newEle = (eleObj as ICreateAble).Clone();
                  dstFields[i].SetValue(dstObject, newEle);
                }
                else if (eleObj is Delegate)
                {
                }
                else if (eleObj is string || eleObj is Image)
                {
                  // Neither has a parameterless constructor, as an object or Bitmap field may
                  // hold them; they are duplicated as array elements are.
                  dstFields[i].SetValue(dstObject, NewCopiedSimpleObject(eleObj));
                }
                else
                {
                  // An object already held by the destination is reused and filled in place.
                  // Otherwise one of the source's runtime type is created; if that fails, the
                  // error is logged and the field is skipped.
                  object eleDst = dstFields[i].GetValue(dstObject);
                  
                  if (eleDst == null)
                  {
                    Type et = eleObj.GetType();

                    try
                    {
                      eleDst = Activator.CreateInstance(et);
                      dstFields[i].SetValue(dstObject, eleDst);
                    }
                    catch
                    {
                      Logging.LogException();
                    }
                  }

                  if (eleDst != null)
                  {
                    DeepCopyUtil.DeepCopyObject(eleObj, eleDst);
                  }
                }

                break;
              }
            }
          }
        }
      }
    }
  }
}
