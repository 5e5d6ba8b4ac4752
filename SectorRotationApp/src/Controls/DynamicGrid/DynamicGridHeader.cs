namespace SectorRotationApp.Controls.DynamicGrid
{
    /// <summary>
    /// A column header (Content a date or a number) or a row header (Content the row's
    /// HeatMapElement). Colour 1 marks a highlighted column, 2 a highlighted row, 0 neither;
    /// Sorted marks the column the grid is sorted by.
    /// </summary>
    public class DynamicGridHeader : DynamicGridItem
    {
        private bool sorted;
        private int colour;

        public bool Sorted
        {
            get { return sorted; }
            set { sorted = value; OnPropertyChanged("Sorted"); }
        }

        public int Colour
        {
            get { return colour; }
            set { colour = value; OnPropertyChanged("Colour"); }
        }
    }
}
