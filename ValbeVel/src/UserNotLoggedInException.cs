/*
 * Thrown by UserManager.AssertUserLoggedIn when no user or token is held.
 */
using System;

namespace ValbeVel
{
    public class UserNotLoggedInException: Exception
    {
        public UserNotLoggedInException(): base()
        {

        }
    }
}
