/*
 * Log settings dialog: edits a CSVSettings instance, validated through its IDataErrorInfo, with a
 * preview of the log for the current device.
 */
using System.Linq;
using System.Windows;
using EEHxComm;

namespace EEHx.Views
{
    public partial class LogSettingsView : Window
    {
        private readonly CSVSettings _Settings;
        private readonly CSVGenerator _Generator;
        private readonly EEHxDevice _Device;

        public LogSettingsView(CSVSettings settings, EEHxDevice device)
        {
            InitializeComponent();
            _Settings = settings;
            _Generator = new CSVGenerator(settings);
            // With no device connected, the preview is built for an empty one.
            _Device = device ?? new EEHxDevice();
            DataContext = settings;
            settings.PropertyChanged += delegate { UpdatePreview(); };
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            txtPreview.Text = _Generator.GenerateSample(_Device);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            string error = new[] { nameof(CSVSettings.DecimalSeparator), nameof(CSVSettings.FieldSeparator), nameof(CSVSettings.DateFormatString) }
                .Select(name => _Settings[name]).FirstOrDefault(message => message != null);
            if (error != null)
            {
                MessageBox.Show(this, error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }
    }
}
