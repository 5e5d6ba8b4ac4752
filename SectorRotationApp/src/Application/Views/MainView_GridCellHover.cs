/*
 * Highlights the grid headers that line up with the hovered heat-map cell. A period header gets
 * Colour 1 when it matches the cell's week number (weekly) or date (daily), and a row header gets
 * Colour 2 when its HeatMapElement has the same Ticker. Other headers of those kinds go back to 0,
 * and headers of the other period type are left untouched.
 */
using SectorRotationApp.Controls.DynamicGrid;
using SectorRotationApp.Shared.Models;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SectorRotationApp.Application.Views
{
    public partial class MainView
    {


        /// <summary>
        /// Headers are picked by their exact runtime Content type: int in weekly mode, DateTime
        /// otherwise, and HeatMapElement in both modes.
        /// </summary>
        private static void MouseEnterGridCell(HeatMapElement col, IEnumerable<DynamicGridHeader> headers, bool isWeekly)
        {

            // With no headers there is nothing to colour, so col is never read.
            if (headers == null) return;


            if (isWeekly)
            {
                foreach (DynamicGridHeader hv in headers.Where(k => k.Content != null && k.Content.GetType() == typeof(int)))
                {

                    if (Convert.ToInt32(hv.Content.ToString()) == col.WeekNumber)
                    {

                        hv.Colour = 1;
                    }
                    else
                    {
                        // Colour is only written when it is not already 0, so headers that are
                        // already plain are not assigned again.
                        if (hv.Colour != 0) hv.Colour = 0;
                    }
                }
            }
            else
            {
                foreach (var hv in headers.Where(k => k.Content != null && k.Content.GetType() == typeof(DateTime))  )
                {

                    if (Convert.ToDateTime(hv.Content) == col.ElementDate)
                    {

                        hv.Colour = 1;
                    }
                    else
                    {
                        if (hv.Colour != 0) hv.Colour = 0;
                    }
                }
            }

            // The row-header pass runs after either period pass, so one hover can leave one column
            // header at 1 and one row header at 2.
            foreach (var hv in headers.Where(k => k.Content != null && k.Content.GetType() == typeof(HeatMapElement)).ToList())
            {

                var xh = hv.Content as HeatMapElement;
                if (xh.Ticker == col.Ticker)
                {

                    hv.Colour = 2;
                }
                else
                {
                    if (hv.Colour != 0) hv.Colour = 0;
                }
            }
        }
    }
}
