/*
 * A WPF window with three extra content slots, Header, ToolBar and Footer, stored as dependency
 * properties. All three share one change callback that moves the old value out of the window's
 * logical tree and the new value into it, so content placed in a slot joins the tree as Content
 * does. The static constructor makes the look come from a style keyed to BeamWindow.
 */
using System;
using System.Windows;

namespace QuateRo.UI
{
  public class BeamWindow : Window
  {
    /// <summary>
    /// Each slot defaults to null and reports changes through OnSecondaryContentChanged.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register( "Header", typeof( object ), typeof( BeamWindow ), new UIPropertyMetadata( null, OnSecondaryContentChanged ) );
    public static readonly DependencyProperty ToolBarProperty = DependencyProperty.Register( "ToolBar", typeof( object ), typeof( BeamWindow ), new UIPropertyMetadata( null, OnSecondaryContentChanged ) );
    public static readonly DependencyProperty FooterProperty = DependencyProperty.Register( "Footer", typeof( object ), typeof( BeamWindow ), new UIPropertyMetadata( null, OnSecondaryContentChanged ) );

    static BeamWindow()
    {
      // Without this override the window would keep the base Window default style.
      DefaultStyleKeyProperty.OverrideMetadata( typeof( BeamWindow ), new FrameworkPropertyMetadata( typeof( BeamWindow ) ) );
    }

    public object Header
    {
      get
      {
        return GetValue( HeaderProperty );
      }

      set
      {
        SetValue( HeaderProperty, value );
      }
    }

    public object ToolBar
    {
      get
      {
        return GetValue( ToolBarProperty );
      }

      set
      {
        SetValue( ToolBarProperty, value );
      }
    }

    public object Footer
    {
      get
      {
        return GetValue( FooterProperty );
      }

      set
      {
        SetValue( FooterProperty, value );
      }
    }


    private static void OnSecondaryContentChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
    {
      ( sender as BeamWindow ).OnSecondaryContentChanged( e.OldValue, e.NewValue );
    }

    private void OnSecondaryContentChanged( Object oldContent, Object newContent )
    {
      // The old value leaves the logical tree before the new value is added, so a replaced slot
      // never keeps both as children.
      RemoveLogicalChild( oldContent );
      AddLogicalChild( newContent );
    }
    public BeamWindow()
    {
    }
  }
}
