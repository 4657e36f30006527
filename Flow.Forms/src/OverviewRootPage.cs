/*
 * Shows a menu next to a detail area and handles each menu tap: it either swaps the detail to a
 * new navigation stack or logs the user out, then hides the menu.
 */
using System;
using Xamarin.Forms;

namespace Flow.Forms
{
   public class OverviewRootPage : MasterDetailPage
   {
      readonly OverviewMenuPage masterPage;

      public OverviewRootPage()
      {
         masterPage = new OverviewMenuPage();
         masterPage.ItemTapped += MasterPageOnItemTapped;
         Master = masterPage;
         Detail = new NavigationPage(new ProgramOverviewPage());
         NavigationPage.SetHasNavigationBar(this, false);
      }
      private async void MasterPageOnItemTapped(OverviewMenuPage.OverviewMenuPageElements button)
        {
            switch (button)
            {
                case OverviewMenuPage.OverviewMenuPageElements.YourTreatment:
                    // Checks the type of the detail's first logical child, so tapping the item for
                    // the page already shown keeps that page and its state.
                    if (Detail.LogicalChildren[0].GetType() != typeof(ProgramOverviewPage))
                    {
                        Detail = new NavigationPage(new ProgramOverviewPage());
                    };
                    break;
                case OverviewMenuPage.OverviewMenuPageElements.Helplines:
                    if (Detail.LogicalChildren[0].GetType() != typeof(HelplinesPage))
                    {
                        Detail = new NavigationPage(new HelplinesPage());
                    };
                    break;
                case OverviewMenuPage.OverviewMenuPageElements.Logout:
                    // Logout leaves the detail as it is; the menu is closed once the awaited call
                    // finishes.
                    await App.AppManager.UserManager.LogoutUser();
                    break;
                default:
                    // An unhandled value throws before IsPresented is reset, so the menu stays
                    // open.
                    throw new ArgumentOutOfRangeException(nameof(button), button, @"No action assigned for this button.");
            }

            IsPresented = false;
        }
   }
} 
