/*
 * A framed chat bubble that shows Text in TextLabel and is coloured by IsResponse (incoming or
 * response) and by Selected (chosen or not). Enabled dims the current background and restores it
 * later. IsTappable adds or removes a tap recognizer, and its taps reach Tapped listeners only
 * while Enabled is true. The constructor, Enabled, Selected and IsResponse all write
 * BackgroundColor, so the last one set decides the colour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AppCenter.Analytics;
using Plugin.Multilingual;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatBubbleView : Frame {

        public delegate void TappedEventHandler();
        public event TappedEventHandler Tapped;

        public bool Enabled {
            get => enabled;
            set {
                if (enabled != value) {
                    enabled = value;
                    // Restores the colour saved when the bubble was disabled; if it was never
                    // disabled, originalColor is still Transparent and the current background is
                    // kept.
                    if(enabled) {
                        if(originalColor != Color.Transparent)
                            BackgroundColor = originalColor;
                    } else {
                        // Saves the current colour before dimming it; e.g. a saturation of 0.8 and
                        // a luminosity of 0.6 become 0.4 and 0.69.
                        originalColor = BackgroundColor;
                        BackgroundColor = originalColor.WithSaturation(originalColor.Saturation * 0.5).WithLuminosity(originalColor.Luminosity * 1.15);
                    }
                }
            }
        }

        public bool Selected {
            get => selected;
            set {
                selected = value;
                // Switches only between the two response colours and never to the incoming colour.
                BackgroundColor = selected ? ResponseBackgroundColor : DeselectedResponseBackgroundColor;
            }
        }

        public bool IsResponse {
            get => isResponse;
            set {
                isResponse = value;

                BackgroundColor = isResponse ? ResponseBackgroundColor : DefaultBackgroundColor;

                TextLabel.TextColor = isResponse ? ResponseTextColor : DefaultTextColor;
            }
        }

        /// <summary>
        /// Starts false, so taps are ignored until Enabled is set to true.
        /// </summary>
        private bool enabled = false;
        private bool selected = false;
        private bool isResponse = false;
        private TapGestureRecognizer tapGestureRecognizer;
        private Color originalColor = Color.Transparent;

        private static readonly Color DefaultBackgroundColor = Color.FromHex(ValbeVel.Theme.IncomingBubbleColor);
        private static readonly Color ResponseBackgroundColor = Color.FromHex(ValbeVel.Theme.OutgoingBubbleColor);
        private static readonly Color DeselectedResponseBackgroundColor = Color.FromHex(ValbeVel.Theme.DeselectedBubbleColor);

        private static readonly Color DefaultTextColor = Color.Black;
        private static readonly Color ResponseTextColor = Color.White;

        public const int BubbleCornerRadius = 8;

        public bool IsTappable {
            get => tapGestureRecognizer != null;
            set {
                // Acts only on a real change, so repeated true assignments do not stack
                // recognizers or handlers.
                if(IsTappable && !value) {
                    GestureRecognizers.Remove(tapGestureRecognizer);
                    tapGestureRecognizer = null;
                } else if(!IsTappable && value) {
                    tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += OnTappedGesture;
                    GestureRecognizers.Add(tapGestureRecognizer);
                }
            }
        }

        public ChatBubbleView() {
            InitializeComponent();

            BackgroundColor = DefaultBackgroundColor;
            
            CornerRadius = BubbleCornerRadius;
        }

        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(ChatBubbleView), string.Empty, BindingMode.OneWay, null, TextPropertyChanged);

        public string Text {
            // Cast rather than ToString, so a null text reads back as null.
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            var view = (ChatBubbleView)bindable;
            // Writing the same value back leaves the bindable property unchanged, so this does not
            // re-enter the callback; the label then copies the text.
            view.Text = (string)newValue;
            view.TextLabel.Text = view.Text;
        }

        private void OnTappedGesture(object sender, EventArgs args) {
            if(Enabled)
                Tapped?.Invoke();
        }
    }
}
