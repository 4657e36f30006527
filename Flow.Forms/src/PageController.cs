/*
 * Navigation root that swaps whole screens: each Show method awaits pushing a new page, then
 * removes every other page from the stack, so the pushed page becomes the only entry and there is
 * nothing to go back to.
 */
using System.Linq;
using System.Threading.Tasks;
using PanCardView;
using Xamarin.Forms;

namespace Flow.Forms
{
    public class PageController : NavigationPage
    {
        public PageController(Page page) : base(page)
        {
        }
        
        public async Task ShowOverview()
        {
            var page = new OverviewRootPage();
            await Navigation.PushAsync(page);
            ClearStack(page);
        }

        public async void ShowSession()
        {
            var page = new ChatSessionPage();
            await Navigation.PushAsync(page);
            ClearStack(page);
        }
        
        public async void ShowStartPage()
        {
            var page = new StartPage();
            await Navigation.PushAsync(page);
            ClearStack(page);
        }

        public async void ShowTreatmentOverviewPage()
        {
            var page = new OverviewRootPage();
            await Navigation.PushAsync(page);
            ClearStack(page);
        }

        public async void ShowSignUpAgreementPage()
        {
            var page = new SignUpAgreementPage(0);
            await Navigation.PushAsync(page);
            ClearStack(page);
        }

        private void ClearStack(Page topPage)
        {
            // The stack is copied with ToList so RemovePage does not change the sequence being
            // walked; e.g. after pushing Overview onto Start, Agreement, both earlier pages go,
            // leaving Overview.
            foreach (var page in Navigation.NavigationStack.ToList().Where(page => !page.Equals(topPage)))
            {
                Navigation.RemovePage(page);
            }
        }
    }
}
