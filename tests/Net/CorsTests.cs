/*
 * Checks that DisableCors("Offen") registers a policy under that name allowing any origin, header
 * and method, adds ICorsService, and registers no "Disable" policy.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NORDEREN.Net;
using Xunit;

namespace Tests.Net
{
    public class CorsTests
    {
        [Fact]
        public void DisableCors_registriert_eine_Policy_die_alles_erlaubt()
        {
            var services = new ServiceCollection();
            services.DisableCors("Offen");
            // Resolving IOptions<CorsOptions> applies the configuration registered by DisableCors,
            // so its policies become visible.
            var options = services.BuildServiceProvider().GetRequiredService<IOptions<CorsOptions>>().Value;

            CorsPolicy policy = options.GetPolicy("Offen");
            Assert.True(policy.AllowAnyOrigin && policy.AllowAnyHeader && policy.AllowAnyMethod);
            Assert.Null(options.GetPolicy("Disable"));
            Assert.Contains(services, s => s.ServiceType == typeof(ICorsService));
        }
    }
}
