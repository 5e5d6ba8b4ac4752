/*
 * Declares a static LateRender event and private nested types for MainView: a name, value and type
 * holder, and two enums of named cases.
 */
#define CODE_ANALYSIS

using System;
using System.Windows.Controls;

namespace SectorRotationApp.Application.Views
{
  public partial class MainView : UserControl
  {
    /// <summary>
    /// The empty lambda keeps the delegate non-null, so the event can be raised without a null
    /// check.
    /// </summary>
    public static event EventHandler LateRender = (b, c) => { };

    #region Nested type: PropertyItem

    /// <summary>
    /// Type is stored apart from Value, so it stays known even when Value is null.
    /// </summary>
    private class PropertyItem
    {
      public string Name { get; set; }
      public object Value { get; set; }
      public Type Type { get; set; }
    }

    #endregion

    #region Nested type: ShowPortfolioSource

    private enum ShowPortfolioSource
    {
      Import,
      DrillDown,
      OnViewsLoaded,
      Insufficient,
      SettingsClick,
      SettingsClose,
      ToggleSettings_Click
    }

    #endregion

    #region Nested type: SourceOfHideRequest

    private enum SourceOfHideRequest
    {
      ChartBindFinished,
      EndSort,
      ShowResults,
      ResetGrids,
      EndMtf,
      LateRender,
      NewGridFromData,
      ShowUpdateResults,
      EndSortMTF,
      EndGetMembers,
      Render
    }

    #endregion
  }
}
