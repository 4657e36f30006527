namespace Flow.Forms
{
    using ValbeVel.Localization;
    using System.Threading.Tasks;
    using Xamarin.Forms;


    /// <summary>
    /// Each method awaits until the user closes the alert on the given page.
    /// </summary>
    public static class Alert
    {
        /// <summary>
        /// Shows an alert with given text and a first button to close it. A second button can be provided optionally.
        /// </summary>
        /// <param name="page">The page to display the alert on</param>
        /// <param name="title">The title of the alert - can be null</param>
        /// <param name="message">The content of the alert</param>
        /// <param name="firstButton">The first button - typically a button to close the alert</param>
        /// <param name="negativeButton">Optionally the second button - typically meant for negative consequences of an accepted scenario or cancel action</param>
        /// <returns>True if a second button was given and the first button was pressed, false otherwise</returns>
        public static async Task<bool> Show(Page page, string title, string message, string firstButton, string negativeButton = null)
        {
            // Stays false when only one button is shown, so callers cannot tell a dismissal from a
            // confirmation in that case.
            var result = false;

            // The null check picks the overload: the one-button DisplayAlert returns no choice,
            // while the two-button one yields true for the first button.
            if (negativeButton == null)
            {
                await page.DisplayAlert(title, message, firstButton);
            }
            else
            {
                // An empty string still counts as a second button here, because only null selects
                // the single-button form.
                result = await page.DisplayAlert(title, message, firstButton, negativeButton);
            }

            return result;
        }
        /// <summary>
        /// Shows an alert indicating a network error with just a button to close it again.
        /// </summary>
        /// <param name="page">The page to display the alert on</param>
        /// <returns>Async task to wait for</returns>
        public static async Task NetworkError(Page page)
        {
            // No second button is passed, so the awaited result is always false and is discarded.
            await Show(page, title: Lang.NetworkErrorAlert_title, message: Lang.NetworkErrorAlert_text, firstButton: Lang.Alert_close);
        }
        /// <summary>
        /// Shows an alert indicating an unexpected error with just a button to close it again.
        /// </summary>
        /// <param name="page">The page to display the alert on</param>
        /// <returns>Async task to wait for</returns>
        public static async Task UnexpectedError(Page page)
        {
            await Show(page, title: Lang.UnexpectedErrorAlert_title, message: Lang.UnexpectedErrorAlert_text, firstButton: Lang.Alert_close); 
        }
    }
}
