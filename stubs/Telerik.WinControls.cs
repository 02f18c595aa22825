// Stand-in for the Telerik.WinControls UI library, which can't be had here: a small replacement
// over Windows Forms with only the members that AstroSpy's MainForm uses. Themes are not drawn.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Telerik.WinControls
{
    public enum RadDropDownStyle
    {
        DropDown,
        DropDownList
    }

    public enum RadMessageIcon
    {
        Error
    }

    public static class ThemeResolutionService
    {
        public static string ApplicationThemeName { get; set; }
    }

    public static class RadMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, RadMessageIcon icon)
        {
            // The icon argument is not read and every box shows MessageBoxIcon.Error, whereas
            // Telerik's RadMessageBox shows the icon it is given.
            return MessageBox.Show(text, caption, buttons, MessageBoxIcon.Error);
        }
    }
}

namespace Telerik.WinControls.Themes
{
    public class FluentTheme
    {
    }
}

namespace Telerik.WinControls.UI.Data
{
    public delegate void PositionChangedEventHandler(object sender, EventArgs e);
}

namespace Telerik.WinControls.UI
{
    public class RadElement
    {
        public bool ApplyShapeToControl { get; set; }
    }

    public class RadForm : Form, ISupportInitialize
    {
        public RadElement RootElement { get; } = new RadElement();

        public string ThemeName { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class RadButton : Button, ISupportInitialize
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class RadLabel : Label, ISupportInitialize
    {
        public ContentAlignment TextAlignment
        {
            get { return TextAlign; }
            set { TextAlign = value; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class RadTrackBar : TrackBar
    {
        public int LargeTickFrequency
        {
            get { return TickFrequency; }
            set { TickFrequency = value; }
        }
    }

    public class RadSpinEditor : NumericUpDown
    {
        public decimal? NullableValue
        {
            get { return Value; }
            set { Value = value ?? Minimum; }
        }

        /// <summary>Not applied: Mono hides right-aligned text behind the spin buttons.</summary>
        public HorizontalAlignment TextAlignment { get; set; }
    }

    public class RadListDataItem
    {
        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public class RadDropDownList : ComboBox, ISupportInitialize
    {
        public new RadDropDownStyle DropDownStyle
        {
            get { return base.DropDownStyle == ComboBoxStyle.DropDownList ? RadDropDownStyle.DropDownList : RadDropDownStyle.DropDown; }
            set { base.DropDownStyle = value == RadDropDownStyle.DropDownList ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown; }
        }

        public new event Data.PositionChangedEventHandler SelectedIndexChanged;

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            SelectedIndexChanged?.Invoke(this, e);
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
