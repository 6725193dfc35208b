using System.Web.Services.Protocols;

namespace NORDEREN.Net {
    using Microsoft.Extensions.DependencyInjection;
    public static class Security {
        /// <summary>
        /// Erlaubt Cross-Origin Requests
        /// </summary>
        /// <param name="services">Die zu ergänzenden ServiceCollection</param>
        /// <param name="PolicyName">Name, mit dem die Policy registriert wird (Default = "Disable")</param>
        public static void DisableCors(this IServiceCollection services, string PolicyName = "Disable") {
            // Only registers the policy; it applies only where the application uses it by
            // PolicyName. It allows any origin, header and method.
            services.AddCors(options => {
                options.AddPolicy(PolicyName, builder => { builder.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod(); });
            });
        }
    }
}
