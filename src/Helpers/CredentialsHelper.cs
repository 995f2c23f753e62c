using System;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.SplitPayPlugin.Helpers
{
    /// <summary>
    /// Builds credentials for terminal API calls, either from a signed-in user or from the
    /// configured PIN.
    /// </summary>
    public static class CredentialsHelper
    {
        /// <summary>
        /// Получить креденшиалы для API вызова.
        /// Пользователю нужно быть авторизованым.
        /// </summary>
        /// <param name="user">Авторизованый пользователь</param>
        /// <returns>Действительные креденшиалы для API вызова</returns>
        public static ICredentials GetCredentials(IUser user = null)
        {
            if (user != null)
            {
                // A new Guid is passed on every call, so each authentication gets its own fresh
                // id.
                return PluginContext.Operations.AuthenticateByUser(user, Guid.NewGuid());
            }

            // With no user given, the PIN from settings is used, falling back to the built-in
            // default when the setting is blank.
            return PluginContext.Operations.AuthenticateByPin(SettingsSecretWrapper.Pin);
        }
    }
}
