/*
 * Kinds of list change, plus delegates that report the list, the kind of change and the index
 * before or after it happens.
 */
namespace TaldaZo
{
  public enum ListChangeTypes
  {
    Add,
    Insert,
    Remove,
    AtIndexChange,
    Clear
  }

  public delegate void AfterListChangedHandler(object List, ListChangeTypes ChangeType, int Index);
  public delegate void BeforeListChangedHandler(object List, ListChangeTypes ChangeType, int Index);
}
