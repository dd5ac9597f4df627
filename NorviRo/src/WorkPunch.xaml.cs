/*
 * Builds a modal page that collects the extra data for a work punch and hands it back to MainPage.
 * When MainPage.UserData.workPunchForm is present, the page creates one control set per form field
 * at run time; otherwise the user types plain remarks. Every control change runs
 * ValidateWorkPunch, which first works out which fields are read-only and then calls ValidateField
 * on each field. ValidateField reads the current value back from the controls into field.Value and
 * shows or hides the matching error label. On save, either the whole form is serialized into
 * punchData.workPunchRemarks or the remarks text is used, and then MainPage.GetPunch is called.
 */
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Syncfusion.XForms.ComboBox;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace com.ralsarix.ralsarix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkPunch : ContentPage
    {
        /// <summary>
        /// Becomes true on the first save attempt. From then on, ValidateWorkPunch checks required
        /// fields on every field, not only on the one being edited.
        /// </summary>
        bool saveTried = false;
        /// <summary>
        /// Punch record received from MainPage. OnSaveWorkPunch fills its workPunchRemarks and
        /// passes it back through GetPunch.
        /// </summary>
        MainPage.PunchData punchData;
        /// <summary>
        /// Starts in plain-remarks mode. When a work punch form is configured, it swaps the remarks
        /// editor for generated controls, one set per field in workPunchFields order.
        /// </summary>
        public WorkPunch(MainPage.PunchData punchData)
        {
            this.punchData = punchData;
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            WorkPunchLabel.Text = App.Translate("Work Punch");
            SaveWorkPunch.Text = App.Translate("Save Work Punch");
            WorkPunchRemarks.Placeholder = App.Translate("Enter Remarks");
            // In plain-remarks mode, the cursor lands in the remarks editor. In form mode, the
            // editor is hidden a few lines later.
            WorkPunchRemarks.Focus();

            MenuBackground.Source = MainPage.GetMenuBackground();

            // Form mode: a configured form replaces the free-text remarks.
            if (MainPage.UserData.workPunchForm != null)
            {
                if (MainPage.UserData.workPunchForm.formName != null)
                    WorkPunchLabel.Text = MainPage.UserData.workPunchForm.formName;

                // Hidden because OnSaveWorkPunch takes the form's serialized values instead of
                // this text whenever a form exists.
                WorkPunchRemarks.IsVisible = false;

                foreach (var field in MainPage.UserData.workPunchForm.workPunchFields)
                {
                    // A grid field gets its starting rows, an Add button and an extra error label
                    // before its regular views. Everything is matched later by componentId-based
                    // AutomationIds.
                    if (field.fieldType == (int)PMSFieldType.Grid)
                    {
                        // A grid with no columns gets no controls at all, not even the views from
                        // GenerateField. ValidateField returns false early for such a grid.
                        if (field.gridDetails.gridFields.Count == 0)
                            continue;
                        Button add = new Button();
                        add.Text = "Add " + field.fieldName;
                        add.AutomationId = "Add" + field.componentId.ToString();
                        // Each click appends a row and revalidates only this grid without required
                        // checks. The row-count error therefore updates at once, but empty cells
                        // stay unflagged.
                        add.Clicked += (sender, e) =>
                        {
                            OnAdd(field, sender);
                            ValidateField(EvaluationForm.Children, field, false);
                        };

                        Label errorGrid = new Label();
                        errorGrid.AutomationId = "Error" + field.componentId.ToString();
                        errorGrid.TextColor = Color.FromHex("#dc3545");
                        errorGrid.IsVisible = false;

                        // The Add button is not in EvaluationForm yet, so OnAdd finds index -1 and
                        // appends. With minRows = 2, the children become row, row, Add, error
                        // label.
                        for (int i = 0; i < field.gridDetails.minRows; i++)
                            OnAdd(field, add);

                        EvaluationForm.Children.Add(add);
                        EvaluationForm.Children.Add(errorGrid);
                    }
                    // For a grid, GenerateField falls into its default branch. That gives a hidden
                    // name label plus a second label with the same "Error" + componentId id,
                    // placed after the Add button.
                    foreach (var view in GenerateField(field))
                        EvaluationForm.Children.Add(view);
                }
                // Initial pass without required checks. It sets read-only states and fills each
                // field.Value so read-only queries have data, without marking empty fields as
                // errors.
                ValidateWorkPunch(false);
            }
        }
        // One grid row: a frame tagged with the grid's componentId holding a field of each grid column, put before the Add button.
        void OnAdd(EvaluationField field, object sender)
        {
            StackLayout rowFields = new StackLayout();
            foreach (var gridField in field.gridDetails.gridFields)
                foreach (var view in GenerateField(gridField))
                    rowFields.Children.Add(view);
            Frame row = new Frame();
            row.AutomationId = field.componentId.ToString();
            row.HasShadow = false;
            row.Content = rowFields;
            // Rows are inserted right before the sender, normally the Add button, so new rows stay
            // above it and in click order.
            int index = EvaluationForm.Children.IndexOf((View)sender);
            if (index == -1)
                EvaluationForm.Children.Add(row);
            else
                EvaluationForm.Children.Insert(index, row);
        }
        /// <summary>
        /// Returns a bold caption, the input control(s) and a hidden error label, in that order.
        /// Each control carries componentId as its AutomationId, which ValidateField uses to find
        /// it again inside the list it is given.
        /// </summary>
        List<View> GenerateField(EvaluationField field)
        {
            List<View> views = new List<View>();

            Label fieldName = new Label();
            fieldName.Text = field.fieldName.Trim();
            fieldName.FontAttributes = FontAttributes.Bold;
            views.Add(fieldName);
            // The caption gets an asterisk when the field is required. ValidateField only enforces
            // this when required checks are on.
            if (field.required)
                fieldName.Text += " *";

            switch (field.fieldType)
            {
                case (int)PMSFieldType.Number:
                case (int)PMSFieldType.Text:
                    // The grey frame with 1-unit padding draws a border around the white entry.
                    // The frame, not the entry, carries the AutomationId. ValidateField looks up
                    // the frame and takes its first child.
                    Frame fTextBg = new Frame();
                    fTextBg.BackgroundColor = Color.FromHex("#DDDDDD");
                    fTextBg.Padding = new Thickness(1);
                    fTextBg.HasShadow = false;
                    CustomEntry fText = new CustomEntry();
                    fTextBg.AutomationId = field.componentId.ToString();
                    if (field.textArea)
                    {
                        fText.HeightRequest = 100;
                    }
                    // The entry is capped at 250 characters, matching the limit applied to plain
                    // remarks on save.
                    fText.MaxLength = 250;
                    fText.FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small");
                    fText.BackgroundColor = Color.White;
                    fTextBg.Content = fText;
                    if (field.fieldType == (int)PMSFieldType.Number)
                    {
                        // Number fields differ from text fields here only in the keyboard. Numeric
                        // rules such as range and decimals are enforced in ValidateField.
                        fText.Keyboard = Keyboard.Numeric;
                    }
                    // Passing the field lets ValidateWorkPunch apply required checks to this field
                    // only until the first save attempt.
                    fText.TextChanged += (s, e) =>
                    {
                        ValidateWorkPunch(true, field);
                    };
                    views.Add(fTextBg);
                    break;
                case (int)PMSFieldType.Date:
                    DatePicker fDate = new DatePicker();
                    fDate.AutomationId = field.componentId.ToString();
                    // InitialValue holds DateTime ticks, the same format ValidateField writes back
                    // into field.Value.
                    if (field.InitialValue != null)
                    {
                        fDate.Date = new DateTime(long.Parse(field.InitialValue));
                    }
                    fDate.FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small");
                    fDate.DateSelected += (s, e) =>
                    {
                        ValidateWorkPunch(true, field);
                    };
                    views.Add(fDate);
                    break;
                case (int)PMSFieldType.Checkbox:
                    CheckBox fCheckbox = new CheckBox();
                    fCheckbox.AutomationId = field.componentId.ToString();
                    fCheckbox.Color = Color.Gray;

                    fCheckbox.CheckedChanged += (s, e) =>
                    {
                        ValidateWorkPunch(true, field);
                    };
                    views.Add(fCheckbox);
                    break;
                case (int)PMSFieldType.File:
                    Button fUpload = new Button();
                    // The button and the preview image share one AutomationId. ValidateField tells
                    // them apart by type.
                    fUpload.AutomationId = field.componentId.ToString();
                   
                    Image image = new Image();
                    image.AutomationId= field.componentId.ToString();
                    image.HeightRequest = 250;
                    image.Aspect = Aspect.AspectFit;

                    fUpload.Text = field.fieldName;
                    fUpload.Clicked += async (sender, e) =>
                    {
                        // Not a group punch: front camera at compression quality 30. Group punch:
                        // rear camera at quality 100. Both use small photo size and skip album and
                        // metadata saving.
                        var file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                        {
                            PhotoSize = PhotoSize.Small,
                            Directory = "PunchSnap",
                            Name = "punchSnap.jpg",
                            SaveToAlbum = false,
                            DefaultCamera = MainPage.groupPunch == false ? CameraDevice.Front : CameraDevice.Rear,
                            SaveMetaData = false,
                            CompressionQuality = MainPage.groupPunch == false ? 30 : 100,
                            ModalPresentationStyle = MediaPickerModalPresentationStyle.FullScreen
                        });
                        // file is null when the user cancels the camera. The earlier photo and
                        // bytes are then kept.
                        if (file != null)
                        {
                            image.Source = ImageSource.FromFile(file.Path);
                            var memoryStream = new MemoryStream();
                            file.GetStream().CopyTo(memoryStream);
                            file.Dispose();
                            byte[] fileBytes = memoryStream.ToArray();
                            memoryStream.Dispose();
                            // The photo bytes live on the field model, not in a control. The
                            // required check reads them, and they end up in the serialized form on
                            // save.
                            field.fileDetails.imageBytes = fileBytes;
                        }
                        // Runs even when the camera was cancelled, so the field's error state is
                        // refreshed either way.
                        ValidateWorkPunch(true, field);
                    };
                    views.Add(image);
                    views.Add(fUpload);
                    break;
                case (int)PMSFieldType.Pickone:
                case (int)PMSFieldType.PickoneFromMaster:
                    // Radio layout or combo box is chosen per field. In both, the stored value is
                    // the option Id, not its text.
                    if (field.pickoneDetails.isRadio)
                    {
                        StackLayout radioLayout = new StackLayout();
                        radioLayout.AutomationId = field.componentId.ToString();
                        radioLayout.Padding = new Thickness(0, 0, 0, 0);
                        foreach (var option in field.pickoneDetails.options)
                        {
                            RadioButton radio = new RadioButton();
                            radio.Content = option.Value;
                            // Using componentId as GroupName keeps a field's radio buttons
                            // mutually exclusive.
                            radio.GroupName = field.componentId.ToString();
                            // Each radio's AutomationId is componentId + "_" + option Id.
                            // ValidateField finds each button by that id to read or reset it.
                            radio.AutomationId = field.componentId.ToString() + "_" + option.Id.ToString();
                            radio.FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small");
                            radioLayout.Children.Add(radio);
                            radio.CheckedChanged += (s, e) =>
                            {
                                ValidateWorkPunch(true, field);
                            };
                        }
                        views.Add(radioLayout);
                    }
                    else
                    {
                        SfComboBox fCombo = new SfComboBox();
                        fCombo.HeightRequest = 40;
                        ObservableCollection<EvaluationOption> options = new ObservableCollection<EvaluationOption>();
                        foreach (var option in field.pickoneDetails.options)
                        {
                            options.Add(option);

                        }
                        // The options are copied in their original order. ValidateField relies on
                        // this by using SelectedIndex directly as an index into
                        // pickoneDetails.options.
                        fCombo.DataSource = options;
                        fCombo.DisplayMemberPath = "Value";
                        fCombo.AutomationId = field.componentId.ToString();
                        fCombo.SelectionChanged += (s, e) =>
                        {
                            ValidateWorkPunch(true, field);
                        };

                        // With more than 10 options, the box becomes editable with
                        // contains-filtering. For example, typing "ar" matches any option whose
                        // Value contains "ar".
                        if (field.pickoneDetails.options.Count > 10)
                        {
                            fCombo.SuggestionMode = SuggestionMode.Contains;
                            fCombo.AllowFiltering = fCombo.IsEditableMode = true;
                        }
                        views.Add(fCombo);
                    }
                    break;
                default:
                    // Unhandled field types, including Grid, get no control, and their caption is
                    // hidden. The error label below is still added.
                    fieldName.IsVisible = false;
                    break;
            }
            // Each field's error label uses the id "Error" + componentId. ValidateField shows or
            // hides it with the field's message.
            Label fieldError = new Label();
            fieldError.AutomationId = "Error" + field.componentId.ToString();
            fieldError.TextColor = Color.FromHex("#dc3545");
            fieldError.IsVisible = false;
            views.Add(fieldError);

            return views;
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// Returning true stops the default back navigation, so the hardware back button goes
        /// through the same confirm-and-close path as Cancel.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            OnCancelWorkPunch(null, null);
            return true;
        }

        void OnCancelWorkPunch(object sender, System.EventArgs e)
        {
            // Runs on the main thread because DisplayAlert and modal navigation are UI work.
            Device.BeginInvokeOnMainThread(async () =>
            {
                bool exit = true;
                // Confirmation is asked only when the plain remarks editor holds text. In form
                // mode that editor is hidden, so the page closes without asking.
                if (WorkPunchRemarks.Text != null && WorkPunchRemarks.Text.Length > 0)
                {
                    exit = await DisplayAlert("Alert!",
                    "Do you really want to exit?",
                        "Yes", "No");
                }
                if (exit)
                {
                    // Signals MainPage with RefreshUI = 2 before the modal page is popped.
                    MainPage.RefreshUI = 2;
                    await Navigation.PopModalAsync();
                }
            });
        }
        /// <summary>
        /// Reads one field's value from the views in fields, syncs its controls with
        /// field.readonlyField, and shows or clears its error label. Returns true when this field,
        /// or any grid cell in it, has an error. fields is EvaluationForm.Children for top-level
        /// fields, or one row's children for grid cells.
        /// </summary>
        private bool ValidateField(IList<View> fields, EvaluationField field, bool checkRequired, bool subFields = true)
        {
            bool error = false;
            // The value is always rebuilt from the controls. Any path that breaks early or finds
            // nothing leaves it null.
            field.Value = null;
            string _error = null;
            switch (field.fieldType)
            {
                case (int)PMSFieldType.Grid:
                    if (field.gridDetails.gridFields.Count == 0)
                        return false;
                    // First throws if no Add button exists for this grid. In practice the
                    // constructor creates one for every grid with columns.
                    Button add = fields.First(t => (t is Button && t.AutomationId == "Add" + field.componentId.ToString())) as Button;
                    // This enable check repeats in every branch: when IsEnabled equals
                    // readonlyField, the control is out of sync. Only then is it flipped, and for
                    // inputs it is cleared, so values are wiped once on becoming read-only rather
                    // than on every pass.
                    if (add.IsEnabled == field.readonlyField)
                    {
                        add.IsEnabled = !field.readonlyField;
                    }
                    // Values get one list per row, each holding cell values in gridFields order.
                    // For example, two rows of (Qty, Note) give [["3","a"],["5",null]].
                    field.gridDetails.Values = new List<List<string>>();
                    Label errorField = null;
                    foreach (View child in EvaluationForm.Children)
                    {
                        // errorField ends as the last matching label in the form. That is the
                        // label GenerateField added after the Add button.
                        if (child.AutomationId == ("Error" + field.componentId.ToString()))
                        {
                            errorField = (Label)child;
                        }
                        else if (child.AutomationId == field.componentId.ToString())
                        {
                            // Frames tagged by OnAdd with this componentId are the grid's rows,
                            // read in their on-screen order.
                            List<string> row = new List<string>();
                            field.gridDetails.Values.Add(row);

                            if (subFields)
                                foreach (EvaluationField subField in field.gridDetails.gridFields)
                                {
                                    // Each cell is validated against its own row's views, so a
                                    // cell's error label in that row is used.
                                    if (ValidateField(((StackLayout)((Frame)child).Content).Children, subField, checkRequired))
                                        error = true;
                                    row.Add(subField.Value);
                                    // The column definition is shared by all rows, so its Value is
                                    // cleared after being copied, ready for the next row.
                                    subField.Value = null;
                                }
                        }
                    }
                    // With minRows = 1 and maxRows = 3: zero rows shows the "At least" message,
                    // four rows the "At most" message, and one to three rows no message.
                    errorField.IsVisible = false;
                    if (field.gridDetails.Values.Count < field.gridDetails.minRows)
                    {
                        errorField.IsVisible = true;
                        errorField.Text = "At least " + field.gridDetails.minRows.ToString() + " rows are required";
                        error = true;
                    }
                    if (field.gridDetails.Values.Count > field.gridDetails.maxRows)
                    {
                        errorField.IsVisible = true;
                        errorField.Text = "At most " + field.gridDetails.maxRows.ToString() + " rows are required";
                        error = true;
                    }
                    break;
                case (int)PMSFieldType.Number:
                case (int)PMSFieldType.Text:
                    // Looks up the frame tagged by GenerateField and takes its first child as the
                    // input.
                    Editor fText = ((Frame)fields.First(t => t.AutomationId == field.componentId.ToString())).GetChildren()[0] as Editor;
                    if (fText.IsEnabled == field.readonlyField)
                    {
                        if (field.readonlyField)
                        {
                            fText.Text = null;
                        }
                        fText.IsEnabled = !field.readonlyField;
                    }
                    // Required checks are skipped for read-only fields and when checkRequired is
                    // false. The break leaves field.Value null.
                    if (checkRequired && field.required && !field.readonlyField)
                    {
                        if (fText.Text == null || fText.Text == "")
                        {
                            _error = "This field is required";
                            break;
                        }
                    }
                    // Format checks run only on non-empty text. An empty optional field stays
                    // valid with a null value.
                    if (fText.Text != null && fText.Text != "")
                    {
                        if (field.fieldType == (int)PMSFieldType.Text)
                        {
                            // A field without RegEx accepts any text. Regex.Match succeeds when
                            // the pattern matches anywhere in the text unless the pattern is
                            // anchored.
                            if (field.RegEx != null && !Regex.Match(fText.Text, field.RegEx).Success)
                            {
                                _error = "Enter a valid " + field.fieldName;
                            }
                        }
                        else if (field.fieldType == (int)PMSFieldType.Number)
                        {
                            // decimal.TryParse here uses the current culture, so the accepted
                            // decimal and group separators follow device settings.
                            if (!decimal.TryParse(fText.Text, out decimal fValue))
                            {
                                _error = "Should be a number";
                            }
                            else if (field.numberDetails.minimum != null && fValue < field.numberDetails.minimum)
                                _error = "Minimum value should be " + field.numberDetails.minimum;
                            else if (field.numberDetails.maximum != null && fValue > field.numberDetails.maximum)
                                _error = "Maximum value should be " + field.numberDetails.maximum;
                            else
                            {
                                // Decimal places are counted after the first ".". With decimals =
                                // 2, "1.25" passes and "1.255" fails. With decimals = 0, any "."
                                // fails, even "5.".
                                int decimalIndex = fText.Text.IndexOf(".");
                                if (decimalIndex != -1)
                                {
                                    if (fText.Text.Substring(decimalIndex + 1).Length > field.numberDetails.decimals || field.numberDetails.decimals == 0)
                                        _error = "Maximum Decimals allowed is " + field.numberDetails.decimals;
                                }
                            }
                        }
                        // The text is stored even when a format error was set, because _error only
                        // changes the returned flag and the label.
                        field.Value = fText.Text;
                    }
                    break;
                case (int)PMSFieldType.Date:
                    // The date is always stored as tick text, matching how GenerateField reads
                    // InitialValue.
                    DatePicker fDate = fields.First(t => t.AutomationId == field.componentId.ToString()) as DatePicker;
                    if (checkRequired && field.required && !field.readonlyField && fDate == null)
                    {
                        _error = "This field is required";
                    }
                    else
                    {
                        field.Value = fDate.Date.Ticks.ToString();
                    }


                    // Dates are not cleared when they become read-only. They are only enabled or
                    // disabled.
                    fDate.IsEnabled = !field.readonlyField;
                    break;
                case (int)PMSFieldType.Checkbox:
                    // A checkbox always yields "1" or "0", so its value is never null after
                    // validation.
                    CheckBox fCheckbox = fields.First(t => t.AutomationId == field.componentId.ToString()) as CheckBox;
                    if (fCheckbox.IsEnabled == field.readonlyField)
                    {
                        if (field.readonlyField)
                        {
                            fCheckbox.IsChecked = false;
                        }
                        fCheckbox.IsEnabled = !field.readonlyField;
                        if (fCheckbox.IsEnabled)
                            fCheckbox.Color = Color.Black;
                        else
                            fCheckbox.Color = Color.LightGray;
                    }
                    field.Value = fCheckbox.IsChecked ? "1" : "0";
                    break;
                case (int)PMSFieldType.File:
                    // The button and image share an id, so the type test picks the right one.
                    Button fUpload = fields.First(t => (t.AutomationId == field.componentId.ToString() && t is Button)) as Button;
                    Image fImage = fields.First(t => (t.AutomationId == field.componentId.ToString() && t is Image)) as Image;
                    // The check uses the photo bytes rather than the preview, because the bytes
                    // are what is saved.
                    if (checkRequired && field.required && !field.readonlyField && field.fileDetails.imageBytes == null)
                    {
                        _error = "This field is required";
                    }
                    // Becoming read-only drops the photo bytes and preview, so a disabled upload
                    // sends no image.
                    if (fUpload.IsEnabled == field.readonlyField)
                    {
                        if (field.readonlyField)
                        {
                            field.fileDetails.imageBytes = null;
                            fImage.Source = null;
                        }
                        fUpload.IsEnabled = !field.readonlyField;
                        if (fUpload.IsEnabled)
                        {
                            fUpload.BackgroundColor = Color.FromHex("#000035");
                            fUpload.TextColor = Color.White;
                        }
                        else
                        {
                            fUpload.BackgroundColor = default(Color);
                            fUpload.TextColor = default(Color);
                        }
                    }
                    break;
                case (int)PMSFieldType.Pickone:
                case (int)PMSFieldType.PickoneFromMaster:
                    // Radio buttons are first synced with the read-only state, then scanned for
                    // the checked one. Its option Id becomes the value, and with none checked the
                    // value stays null.
                    if (field.pickoneDetails.isRadio)
                    {
                        StackLayout rLayout = fields.First(t => t.AutomationId == field.componentId.ToString()) as StackLayout;
                        foreach (var option in field.pickoneDetails.options)
                        {
                            RadioButton fRadioRefresh = rLayout.Children.First(t => t.AutomationId == field.componentId.ToString() + "_" + option.Id.ToString()) as RadioButton;
                            if (fRadioRefresh.IsEnabled == field.readonlyField)
                            {
                                if (field.readonlyField)
                                {
                                    fRadioRefresh.IsChecked = false;
                                }
                                fRadioRefresh.IsEnabled = !field.readonlyField;
                            }
                        }
                        foreach (var option in field.pickoneDetails.options)
                        {
                            RadioButton fRadio = rLayout.Children.First(t => t.AutomationId == field.componentId.ToString() + "_" + option.Id.ToString()) as RadioButton;
                            if (fRadio.IsChecked)
                            {
                                field.Value = option.Id.ToString();
                                break;
                            }
                        }
                    }
                    else
                    {
                        SfComboBox fCombo = fields.First(t => t.AutomationId == field.componentId.ToString()) as SfComboBox;
                        if (fCombo.IsEnabled == field.readonlyField)
                        {
                            if (field.readonlyField)
                            {
                                fCombo.SelectedIndex = -1;
                            }
                            fCombo.IsEnabled = !field.readonlyField;
                        }
                        // SelectedIndex -1 means nothing is chosen, and read-only fields are
                        // forced to -1 above.
                        if ((fCombo.SelectedIndex != -1))
                        {
                            field.Value = field.pickoneDetails.options[fCombo.SelectedIndex].Id.ToString();
                        }
                    }
                    // One required check serves both radio and combo, based on whether an Id was
                    // found.
                    if (checkRequired && field.required && !field.readonlyField && field.Value == null)
                    {
                        _error = "This field is required";
                    }
                    break;
                // These test field types collect no value here, so field.Value stays null.
                case (int)PMSFieldType.OnlineTest:
                case (int)PMSFieldType.WrittenTest:
                    break;
            }

            if (_error != null)
                error = true;

            // The first label with this field's error id within fields is used. A field without
            // one gets no visible message but still returns the error flag.
            int labelPosition = fields.IndexOf(t => t.AutomationId == ("Error" + field.componentId.ToString()));
            if (labelPosition != -1)
            {
                Label fieldError = (Label)fields[labelPosition];
                if (_error != null)
                {
                    fieldError.Text = _error;
                    // The page-wide error label is overwritten by every call. It ends up matching
                    // the last field processed that has an error label.
                    fieldError.IsVisible = this.error.IsVisible = true;
                }
                else
                {
                    fieldError.Text = null;
                    fieldError.IsVisible = this.error.IsVisible = false;
                }
            }

            return error;
        }
        /// <summary>
        /// Recomputes read-only flags and then validates every top-level field in list order.
        /// Returns true if any field has an error. eField names the field whose control just
        /// changed.
        /// </summary>
        private bool ValidateWorkPunch(bool checkRequired, EvaluationField eField = null)
        {
            bool error = false;

            // OnSaveWorkPunch calls this while already holding the same lock. C# lock is
            // re-entrant on one thread, so that nested call proceeds.
            lock (MainPage.UserData.workPunchForm.workPunchFields)
            {
                foreach (var field in MainPage.UserData.workPunchForm.workPunchFields)
                {
                    // Each pass starts writable. A field becomes read-only only if its query
                    // returns 1 now.
                    field.readonlyField = false;
                    if (field.readonlyQuery != null)
                    {
                        // Queries use the current field.Value of all fields. Fields earlier in the
                        // list were already re-read in this pass, while later ones still hold
                        // values from the previous pass.
                        string readonlyQuery = field.readonlyQuery;
                        foreach (EvaluationField subField in MainPage.UserData.workPunchForm.workPunchFields)
                        {
                            string val = subField.Value;
                            // Only plain Pickone values are turned from the option Id into the
                            // option's text. PickoneFromMaster keeps the Id.
                            if (val != null && subField.fieldType == (int)PMSFieldType.Pickone)
                                val = subField.pickoneDetails.options.Find(t => t.Id == int.Parse(val)).Value;
                            // An unset checkbox is treated as unchecked, so a query such as
                            // "{Done} = 1" still compares against 0.
                            if (val == null && subField.fieldType == (int)PMSFieldType.Checkbox)
                                val = "0";
                            readonlyQuery = FillReadonlyQuery(readonlyQuery, "{" + subField.fieldName + "}", val);
                        }
                        // Runs "Select " + the filled query. A null result counts as 0, and only
                        // exactly 1 makes the field read-only.
                        field.readonlyField = (RalsaRixDatabase.ExecuteInt("Select " + readonlyQuery) ?? 0) == 1;

                        // Grid column queries are evaluated only inside this branch, so only when
                        // the grid itself has a readonlyQuery. The same top-level values are
                        // substituted in.
                        if (field.fieldType == (int)PMSFieldType.Grid)
                        {
                            foreach (var subField in field.gridDetails.gridFields)
                            {
                                if (subField.readonlyQuery == null)
                                    continue;
                                readonlyQuery = subField.readonlyQuery;
                                foreach (EvaluationField subField2 in MainPage.UserData.workPunchForm.workPunchFields)
                                {
                                    string val = subField2.Value;
                                    if (val != null && subField2.fieldType == (int)PMSFieldType.Pickone)
                                        val = subField2.pickoneDetails.options.Find(t => t.Id == int.Parse(val)).Value;
                                    if (val == null && subField2.fieldType == (int)PMSFieldType.Checkbox)
                                        val = "0";
                                    readonlyQuery = FillReadonlyQuery(readonlyQuery, "{" + subField2.fieldName + "}", val);
                                }
                                subField.readonlyField = (RalsaRixDatabase.ExecuteInt("Select " + readonlyQuery) ?? 0) == 1;

                            }
                        }
                    }
                    bool _checkRequired = checkRequired;
                    // Before the first save, a change to one field adds required errors only for
                    // that field. Untouched fields are not flagged, but their format errors still
                    // show.
                    if (!saveTried && eField != null && field.componentId != eField.componentId)
                        _checkRequired = false;
                    if (ValidateField(EvaluationForm.Children, field, _checkRequired))
                        error = true;
                }
            }

            return error;
        }
        /// <summary>
        /// Replaces each placeholder with val while tracking whether the scan is inside a
        /// single-quoted SQL string. Inside quotes, only quotes in val are doubled. Outside quotes,
        /// SqlLiteral turns val into a number or a quoted string. A null val adds nothing at that
        /// spot.
        /// </summary>
        private static string FillReadonlyQuery(string query, string placeholder, string val)
        {
            StringBuilder sb = new StringBuilder();
            bool inQuote = false;
            int i = 0;
            while (i < query.Length)
            {
                // Matching is ordinal and case-sensitive. Scanning resumes after the inserted
                // text, so a val that contains the placeholder is not replaced again.
                if (string.CompareOrdinal(query, i, placeholder, 0, placeholder.Length) == 0)
                {
                    // "'{Name}' = 'x'" with val O'Neil gives "'O''Neil' = 'x'". "{Qty} > 5" with
                    // val -3 gives "(-3) > 5".
                    sb.Append(inQuote ? val?.Replace("'", "''") : SqlLiteral(val));
                    i += placeholder.Length;
                    continue;
                }
                // A doubled quote inside a string toggles twice, so the inQuote state is unchanged
                // after it.
                if (query[i] == '\'')
                    inQuote = !inQuote;
                sb.Append(query[i]);
                i++;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Turns a value into a SQL literal: numbers are written bare in invariant form, and
        /// anything else is single-quoted with quotes doubled.
        /// </summary>
        private static string SqlLiteral(string val)
        {
            if (val == null)
                return null;
            // NumberStyles.Number accepts a sign, a "." decimal point and "," thousands
            // separators, so "1,000" becomes 1000.
            if (decimal.TryParse(val, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
            {
                string n = number.ToString(CultureInfo.InvariantCulture);
                // Negative numbers are wrapped in parentheses, so "-2.5" becomes "(-2.5)". Text
                // such as abc becomes 'abc'.
                return number < 0 ? "(" + n + ")" : n;
            }
            return "'" + val.Replace("'", "''") + "'";
        }
        /// <summary>
        /// Validates and stores the remarks, closes this page, and asks MainPage to record the
        /// punch. Any exception thrown here, including the remarks limits, is shown in the page's
        /// error label instead of closing.
        /// </summary>
        async void OnSaveWorkPunch(object sender, System.EventArgs e)
        {
            try
            {
                MainPage mainPage = (MainPage)Application.Current.MainPage;
                // Set before validating, so that from now on every edit rechecks required fields
                // on all fields.
                saveTried = true;
                if (MainPage.UserData.workPunchForm != null)
                {
                    lock (MainPage.UserData.workPunchForm.workPunchFields)
                    {
                        // On any error the page stays open with each field's message shown.
                        if (ValidateWorkPunch(true))
                            return;
                        // The whole form, with the Values, grid rows and photo bytes that
                        // ValidateField just refreshed, is sent as JSON after
                        // ValidateURLResponse.QuerySeperator.
                        punchData.workPunchRemarks = ValidateURLResponse.QuerySeperator + JsonConvert.SerializeObject(MainPage.UserData.workPunchForm);
                    }
                }
                else
                {
                    // Plain remarks must hold 1 to 250 characters. The error text is translated
                    // before it is thrown.
                    if (WorkPunchRemarks.Text == null || WorkPunchRemarks.Text.Length == 0)
                        throw new Exception(App.Translate("Remarks cannot be blank."));
                    if (WorkPunchRemarks.Text.Length > 250)
                        throw new Exception(App.Translate("Remarks can have maximum 250 characters."));
                    punchData.workPunchRemarks = WorkPunchRemarks.Text;
                }
                // The modal is closed before the punch is sent. timerEndTime is reset to a fixed
                // past value before GetPunch runs.
                await Navigation.PopModalAsync();
                MainPage.timerEndTime = new DateTime(1999, 1, 1);
                mainPage.GetPunch(false, null, punchData);
            }
            catch (Exception ex)
            {
                // Any message from the exceptions above ends up in this label.
                error.IsVisible = true;
                error.Text = ex.Message;
            }
        }
    }
}
