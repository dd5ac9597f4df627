// Stand-in for Syncfusion.XForms.ComboBox (not the real library): SfComboBox as a plain view holding its options and
// the selected index. The phone shows the selected option's text and lists the options; typing an option's text selects it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.XForms.ComboBox
{
    public enum SuggestionMode { Contains }

    public class SfComboBox : View
    {
        int selectedIndex = -1;

        public IEnumerable DataSource { get; set; }
        public string DisplayMemberPath { get; set; }
        public SuggestionMode SuggestionMode { get; set; }
        public bool AllowFiltering { get; set; }
        public bool IsEditableMode { get; set; }

        /// <summary>The selected option's index, -1 for none; a change raises SelectionChanged.</summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (selectedIndex == value) return;
                selectedIndex = value;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectionChanged;

        List<string> Options()
            => DataSource == null ? new List<string>() : DataSource.Cast<object>().Select(Display).ToList();

        // The item's DisplayMemberPath property (or field), else the item itself.
        string Display(object item)
        {
            if (item == null) return "";
            if (string.IsNullOrEmpty(DisplayMemberPath)) return item.ToString();
            Type type = item.GetType();
            object value = type.GetProperty(DisplayMemberPath)?.GetValue(item) ?? type.GetField(DisplayMemberPath)?.GetValue(item);
            return value?.ToString() ?? "";
        }

        internal override string ScreenText
        {
            get
            {
                List<string> options = Options();
                return selectedIndex >= 0 && selectedIndex < options.Count ? "<" + options[selectedIndex] + ">" : "<choose>";
            }
        }

        internal override IEnumerable<string> ScreenLines
            => Options().Select((option, i) => (i == selectedIndex ? "* " : "- ") + option);

        internal override bool ScreenType(string text)
        {
            int index = Options().IndexOf(text);
            if (index == -1) return false;
            SelectedIndex = index;
            return true;
        }
    }
}
