/*
 * Plays only the card in view of a non-cyclical carousel whose item views are not reused: when an
 * item starts appearing its video is played, and once it has appeared the videos of the cards
 * behind it are paused.
 */
using System;
using ValbeVel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PanCardView;
using PanCardView.Delegates;
using PanCardView.EventArgs;

namespace Flow.Forms
{
    public class VideoCarousel : PanCardView.CarouselView
    {
        public VideoCarousel()
        {
            IsCyclical = false;
            IsViewReusingEnabled = false;
            IsUserInteractionEnabled = false;
            ItemAppearing += Carousel_ItemAppearing;
            ItemAppeared += VideoCarousel_ItemAppeared;
        }

        void VideoCarousel_ItemAppeared(CardsView carousel, ItemAppearedEventArgs args)
        {
            this.StopHiddenVideos();
        }

        void Carousel_ItemAppearing(CardsView carousel, ItemAppearingEventArgs args)    
        {
            this.StartCurrentVideo();
        }

        void StopHiddenVideos()
        {
            foreach (View view in CurrentBackViews)
            {
                // A back view that has already been disposed throws ObjectDisposedException when
                // paused, and skipping it lets the rest of the back views still be paused.
                try
                {
                    (view as VideoCarouselItemView)?.StopVideo();
                }
                catch (ObjectDisposedException) { }
            }
        }

        public void StopCurrentVideo()
        {
            if (this.CurrentView is VideoCarouselItemView carouselView)
                carouselView?.StopVideo();
        }

        public void StartCurrentVideo()
        {
            (this.CurrentView as VideoCarouselItemView)?.PlayVideo();
        }
    }
}
