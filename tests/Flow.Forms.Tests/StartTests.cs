using System.Threading.Tasks;
using Android.App;
using ValbeVel;
using Xunit;

namespace Flow.Forms.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task StartPageFollowsLoginState()
        {
            Phone.Launch();
            Assert.IsType<StartPage>(Phone.ShownPage());

            var users = App.AppManager.UserManager;
            Assert.Equal(RegisterUserResult.Success, await Instrumentation.RunOnMainSync(() => users.RegisterUser("start@example.org", "secret1")));
            Assert.Equal(LoginUserResult.Success, await Instrumentation.RunOnMainSync(() => users.LoginUser("start@example.org", "secret1")));
            Phone.Launch(fresh: false);
            Assert.IsType<SignUpAgreementPage>(Phone.ShownPage());

            Assert.True(await Instrumentation.RunOnMainSync(() => App.AppManager.UserManager.SetAgreements()));
            Phone.Launch(fresh: false);
            Assert.IsType<OverviewRootPage>(Phone.ShownPage());
        }
    }
}
