namespace QLDAutoCADPlugin.Drawers
{
    public interface IDrawer
    {
        /// <summary>Draws the drawer's items from the data workbook; returns how many.</summary>
        int Draw(string excelPath);
    }
}
