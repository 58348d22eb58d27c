/*
 * A dialog that holds the tweet text in a bindable property and reports that the user chose to
 * send it through DialogResult.
 */
using System.Windows;

namespace Twitter.Dialogs
{
    public partial class TweetWindow : Window
    {
        /// <summary>
        /// Maximum tweet length in characters.
        /// </summary>
        public const int TweetCharacterLimit = 280;

        public TweetWindow()
        {
            InitializeComponent();
        }

        public string TweetText
        {
            get => (string)GetValue(TweetTextProperty);
            set => SetValue(TweetTextProperty, value);
        }

        public static readonly DependencyProperty TweetTextProperty =
            DependencyProperty.Register("TweetText", typeof(string), typeof(TweetWindow), new PropertyMetadata(""));

        private void SendButtonClicked(object sender, RoutedEventArgs e)
        {
            // A true DialogResult tells the caller of ShowDialog that the text should be sent.
            DialogResult = true;
            Close();
        }
    }
}
