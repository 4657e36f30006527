namespace Flow.Forms
{
    using Octane.Xamarin.Forms.VideoPlayer;

    /// <summary>
    /// View model for video carousel item.
    /// </summary>
    public class VideoCarouselItemViewModel
    {
        /// <summary>
        /// Gets or sets the caption.
        /// </summary>
        /// <value>
        /// The caption.
        /// </value>
        public string Caption { get; set; }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>
        /// The text.
        /// </value>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the video.
        /// </summary>
        /// <value>
        /// The video.
        /// </value>
        public VideoSource Video { get; set; } // for video carousel.

        /// <summary>
        /// Gets or sets a value indicating whether this instance is camera assisted headset positioning video.
        /// </summary>
        /// <value>
        ///   <c>true</c> if camera assisted headset positioning; otherwise, <c>false</c>.
        /// </value>
        public bool CameraAssistedHeadsetPositioning { get; set; }
    }
}
