namespace Lorrovan
{
    public partial class MainWindow
    {
        /// <summary>
        /// "&lt;gameId&gt;_&lt;tableName&gt;" of the game the home page started or resumed last.
        /// </summary>
        public static string GlobalNameTable { get; set; }
    }
}
