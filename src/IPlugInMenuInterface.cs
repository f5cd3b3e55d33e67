/*
 * Plug-in contract for naming itself and for merging its menus into, or removing them from, a host
 * MenuStrip.
 */
using System.Windows.Forms;

namespace TaldaZo
{
  public interface IPlugInMenuInterface
  {
    string GetApplicationName();
    void MergeYourMenusIntoThisMenu(MenuStrip Menu);
    void RemoveYourMenusFromThisMenu(MenuStrip Menu);
    void GetYourMenuStrip(out MenuStrip Menu);
  }
}
