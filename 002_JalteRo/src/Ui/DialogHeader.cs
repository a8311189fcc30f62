/*
 * Builds its whole visual tree in code. A Border painted with HeaderBg holds a DockPanel: a
 * right-docked stack carries the Right content and the "?" button, and the caption, title and
 * subtitle stack in the remaining space. Every dependency property shares OnChanged, which
 * rewrites all texts and visibilities from the current values, so the order in which XAML sets
 * them does not matter. Colours and the button style are resource references, resolved at run
 * time, so a theme switch recolours the header in place.
 */
using System.Windows;
using System.Windows.Controls;
using JalteRo.Core.Text;
using Panel = System.Windows.Controls.Panel;

namespace JalteRo.Ui;

// The coloured title bar at the top of every window. It replaces hardcoding a strip
// per window, so the title, subtitle and guide link sit in the same place and follow
// the theme (light or dark). Each window sets Title - the subtitle and
// the "?" are optional. A row of buttons goes in Right (font size, language)
// instead of overlapping the title and counting on the margin for separation.
//
// Use:  <ui:DialogHeader Title="Clean Layer + ZALMEREL" HelpKey="tool:clayer"/>
// Right:  <ui:DialogHeader Title="..." HelpKey="..."><item/></ui:DialogHeader>
public class DialogHeader : UserControl
{
   /// <summary>
   /// Text defaults are empty, which keeps the subtitle, caption and guide button collapsed until a
   /// window sets them.
   /// </summary>
   public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
      nameof (Title), typeof (string), typeof (DialogHeader),
      new PropertyMetadata("", OnChanged));
   public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
      nameof (Subtitle), typeof (string), typeof (DialogHeader),
      new PropertyMetadata("", OnChanged));
   public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
      nameof (Caption), typeof (string), typeof (DialogHeader),
      new PropertyMetadata("", OnChanged));
   /// <summary>
   /// Typed object so any element or plain content can sit beside the title.
   /// </summary>
   public static readonly DependencyProperty RightProperty = DependencyProperty.Register(
      nameof (Right), typeof (object), typeof (DialogHeader),
      new PropertyMetadata(null, OnChanged));
   public static readonly DependencyProperty HelpKeyProperty = DependencyProperty.Register(
      nameof (HelpKey), typeof (string), typeof (DialogHeader),
      new PropertyMetadata("", OnChanged));
   private readonly TextBlock _caption;
   private readonly TextBlock _title;
   private readonly TextBlock _subtitle;
   private readonly ContentPresenter _right;
   private readonly Button _help;

   public DialogHeader()
   {
      _caption = new TextBlock {FontSize = 11, Visibility = Visibility.Collapsed};

      _title = new TextBlock
      {
         FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap
      };

      _subtitle = new TextBlock
      {
         FontSize = 12,
         TextWrapping = TextWrapping.Wrap,
         Margin = new Thickness(0, 2, 0, 0),
         Visibility = Visibility.Collapsed
      };

      _right = new ContentPresenter {VerticalAlignment = VerticalAlignment.Center};
      _help = new Button
      {
         Content = "?",
         Margin = new Thickness(10, 0, 0, 0),
         Visibility = Visibility.Collapsed,
         VerticalAlignment = VerticalAlignment.Center
      };
      // Reads HelpKey at click time, so a key changed after construction is still the one opened.
      _help.Click += (_, _) => Help.Open(Help.Url(HelpKey));
      // Uses resource references rather than fixed brushes: when UiTheme swaps the colour
      // dictionary, these lookups pick up the new values.
      _caption.SetResourceReference(TextBlock.ForegroundProperty, "HeaderSub");
      _title.SetResourceReference(TextBlock.ForegroundProperty, "HeaderFg");
      _subtitle.SetResourceReference(TextBlock.ForegroundProperty, "HeaderSub");
      _help.SetResourceReference(FrameworkElement.StyleProperty, "HeaderHelpButton");

      var end = new StackPanel
      {
         Orientation = Orientation.Horizontal,
         VerticalAlignment = VerticalAlignment.Top,
         Margin = new Thickness(10, 0, 0, 0)
      };
      // Right content comes before the button, so the "?" stays at the far edge.
      end.Children.Add(_right);
      end.Children.Add(_help);
      DockPanel.SetDock(end, Dock.Right);

      var texts = new StackPanel {VerticalAlignment = VerticalAlignment.Center};
      texts.Children.Add(_caption);
      texts.Children.Add(_title);
      texts.Children.Add(_subtitle);

      var dock = new DockPanel();
      // Order matters here. DockPanel fills with its last child, so the texts take whatever width
      // the docked stack leaves and wrap instead of pushing the buttons off.
      dock.Children.Add(end);
      dock.Children.Add(texts);

      var bar = new Border {Padding = new Thickness(14, 10, 14, 10), Child = dock};
      bar.SetResourceReference(Border.BackgroundProperty, "HeaderBg");
      Content = bar;
   }

   private void OnHelp(object sender, RoutedEventArgs e) => Help.Open(Help.Url(HelpKey));

   public string Title
   {
      get => (string) GetValue(TitleProperty);
      set => SetValue(TitleProperty, value);
   }

   public string Subtitle
   {
      get => (string) GetValue(SubtitleProperty);
      set => SetValue(SubtitleProperty, value);
   }

   public string Caption
   {
      get => (string) GetValue(CaptionProperty);
      set => SetValue(CaptionProperty, value);
   }

   public object Right
   {
      get => GetValue(RightProperty);
      set => SetValue(RightProperty, value);
   }

   public string HelpKey
   {
      get => (string) GetValue(HelpKeyProperty);
      set => SetValue(HelpKeyProperty, value);
   }

   private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
   {
      // Recomputes every text and visibility whatever property changed, so each callback leaves
      // the whole header in step.
      var h = (DialogHeader) d;
      h._title.Text = h.Title;
      h._subtitle.Text = h.Subtitle;
      h._caption.Text = h.Caption;
      h._subtitle.Visibility =
         string.IsNullOrEmpty(h.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
      h._caption.Visibility =
         string.IsNullOrEmpty(h.Caption) ? Visibility.Collapsed : Visibility.Visible;

      if (e.Property == RightProperty)
      {
         // Right content also moves in the logical tree, so resource lookups and inherited values
         // reach it. The old value is detached first so a replaced element has only one logical
         // parent.
         if (e.OldValue != null) h.RemoveLogicalChild(e.OldValue);
         if (e.NewValue != null) h.AddLogicalChild(e.NewValue);
         h._right.Content = h.Right;
      }

      // The guide button only when the window has a relevant guide key (HelpKey).
      h._help.Visibility =
         string.IsNullOrEmpty(h.HelpKey) ? Visibility.Collapsed : Visibility.Visible;
      // The tooltip is set even while the button is hidden. With an empty key, Help.Url gives the
      // guide root.
      h._help.ToolTip = L.T("Guide for this window: ", "Panduan untuk window ini: ") +
                        Help.Url(h.HelpKey);
   }
}
