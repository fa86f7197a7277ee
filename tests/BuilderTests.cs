/*
 * Checks how ActorServiceBuilder turns settings sources, startup classes and the environment name
 * into the configuration and services of an actor service. Tests register EchoActor, then read
 * values back through host.Builder and through the service provider captured when the actor is
 * built. Several tests change process environment variables and restore them in finally blocks,
 * since the other tests expect BRILATROSF_ENVIRONMENT to be Test.
 */
using System;
using System.Collections.Generic;
using System.Fabric;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ServiceFabric.Actors.Runtime;
using NORSAREL.Foundation.SF.Actors;
using NORSAREL.Foundation.SF.Actors.Helper;
using Xunit;

namespace NORSAREL.Foundation.SF.Tests
{
    public class BuilderTests
    {
        /// <summary>
        /// Builds the echo service with no state type, for tests that only need a finished
        /// registration.
        /// </summary>
        private static ActorService BuildEcho(IActorServiceBuilder builder) => builder.Build<EchoActor>((service, id, provider) => new EchoActor(service, id, provider));

        [Fact]
        public async Task SettingsAreLayeredEachSourceOverridingTheOneBefore()
        {
            // BRILATROSF_ is the prefix of settings taken from the environment, and the double
            // underscore separates sections, so this sets Layer:A.
            Environment.SetEnvironmentVariable("BRILATROSF_Layer__A", "env");
            Environment.SetEnvironmentVariable("BRILATROSF_Layer__B", "env");
            try
            {
                // Each file sets keys that overlap with the next one; appsettings.Test.json and
                // Configurations/Test apply because the environment is Test.
                var host = new TestHost(
                    ("EchoActorPkg.Config.1.0.0/Settings.xml", "<Settings xmlns=\"http://schemas.microsoft.com/2011/01/fabric\"><Section Name=\"Layer\">"
                        + "<Parameter Name=\"B\" Value=\"xml\" /><Parameter Name=\"C\" Value=\"xml\" /><Parameter Name=\"Deep_Key\" Value=\"xml\" /></Section></Settings>"),
                    ("EchoActorPkg.Code.1.0.0/appsettings.json", "{\"Layer\":{\"C\":\"json\",\"D\":\"json\",\"U\":\"json\"}}"),
                    ("EchoActorPkg.Code.1.0.0/appsettings.Test.json", "{\"Layer\":{\"D\":\"env-json\",\"E\":\"env-json\"}}"),
                    ("EchoActorPkg.Code.1.0.0/Configurations/a.json", "{\"Layer\":{\"E\":\"shared\",\"F\":\"shared\",\"G\":\"shared\"}}"),
                    ("EchoActorPkg.Code.1.0.0/Configurations/Test/b.json", "{\"Layer\":{\"G\":\"shared-env\"}}"));
                // Assigned by the actor factory, which runs only when the actor is first called
                // below.
                IServiceProvider services = null;

                // UseSetting ranks below appsettings.json, so U ends as json and V shows only
                // because no file sets it; the delegate's Layer:F overrides a.json, and
                // ConfigureServices already sees it.
                await host.RegisterAsync<EchoActor>(builder => builder
                    .UseSetting("Layer:U", "use-setting")
                    .UseSetting("Layer:V", "use-setting")
                    .ConfigureAppConfiguration((configuration, _) => configuration.AddInMemoryCollection(new Dictionary<string, string> { ["Layer:F"] = "delegate" }))
                    .ConfigureServices((collection, _, configuration) => collection.AddSingleton(new List<string> { configuration["Layer:F"] }))
                    .Build<EchoActor>((service, id, provider) => new EchoActor(service, id, services = provider)));
                // This first call creates the actor and so assigns services.
                await BrilatroActorHelper.GetActor<IEchoActor>("layers").EchoAsync("hi", new ServiceCallContext());

                // Trace: A comes only from the environment; B env then xml; C xml then json; D
                // json then env-json; E env-json then shared; F shared then delegate; G shared
                // then shared-env. Deep_Key in Settings.xml is read as Deep:Key.
                var expected = new[] { "env", "xml", "json", "env-json", "shared", "delegate", "shared-env", "xml", "json", "use-setting" };
                Assert.Equal(expected, Array.ConvertAll(new[] { "A", "B", "C", "D", "E", "F", "G", "Deep:Key", "U", "V" }, key => host.Builder.GetSetting($"Layer:{key}")));
                Assert.Equal(new List<string> { "delegate" }, services.GetRequiredService<List<string>>());
                // A builder builds only once; a second Build throws.
                Assert.Throws<InvalidOperationException>(() => BuildEcho(host.Builder));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRILATROSF_Layer__A", null);
                Environment.SetEnvironmentVariable("BRILATROSF_Layer__B", null);
            }
        }

        /// <summary>
        /// InterfaceStartup receives IHostingEnvironment in its constructor, while
        /// ConventionStartup is found by method names with parameters resolved by type.
        /// </summary>
        [Theory]
        [InlineData(typeof(InterfaceStartup), "interface-Test")]
        [InlineData(typeof(ConventionStartup), "Test-EchoActor-fabric:/NORSAREL/EchoActorService")]
        public async Task AStartupConfiguresTheSettingsAndServices(Type startupType, string expected)
        {
            IServiceProvider services = null;
            var host = await new TestHost().RegisterAsync<EchoActor>(builder => builder.UseStartup(startupType)
                .Build<EchoActor>((service, id, provider) => new EchoActor(service, id, services = provider)));
            await BrilatroActorHelper.GetActor<IEchoActor>("startup").EchoAsync("hi", new ServiceCallContext());

            Assert.Equal(expected, host.Builder.GetSetting("Startup:Kind"));
            // ConfigureServices reads the value set during configuration, so services and settings
            // agree.
            Assert.Equal(new List<string> { expected }, services.GetRequiredService<List<string>>());
        }

        /// <summary>
        /// No Configure method, two Configure overloads and a Configure returning a value are
        /// rejected with InvalidOperationException; an unresolvable parameter gives a coded
        /// BrilatroException; an exception thrown inside Configure comes out unchanged.
        /// </summary>
        [Theory]
        [InlineData(typeof(NoConfigureStartup), typeof(InvalidOperationException), 0)]
        [InlineData(typeof(OverloadedStartup), typeof(InvalidOperationException), 0)]
        [InlineData(typeof(WrongReturnStartup), typeof(InvalidOperationException), 0)]
        [InlineData(typeof(WrongParameterStartup), typeof(BrilatroException), EventCode.CanNotResolveServiceInActorServiceBuilder)]
        [InlineData(typeof(ThrowingStartup), typeof(FileNotFoundException), 0)]
        public async Task AStartupThatCanNotBeUsedFails(Type startupType, Type exceptionType, int errorCode)
        {
            // Record.ExceptionAsync keeps whatever the registration throws, so both its exact type
            // and its code can be checked.
            var error = await Record.ExceptionAsync(() => new TestHost().RegisterAsync<EchoActor>(builder => BuildEcho(builder.UseStartup(startupType))));

            Assert.IsType(exceptionType, error);
            // Exceptions that are not BrilatroException count as code 0.
            Assert.Equal(errorCode, (error as BrilatroException)?.ErrorCode ?? 0);
        }

        [Theory]
        [InlineData("BRILATROSF_ENVIRONMENT")]
        [InlineData("BRILATROSF_Environment")]
        [InlineData("BRILATROSF_environment")]
        public async Task TheEnvironmentIsReadFromConfiguration(string variable)
        {
            // Clears the upper-case name first, so only the variable under test supplies the
            // value.
            Environment.SetEnvironmentVariable("BRILATROSF_ENVIRONMENT", null);
            Environment.SetEnvironmentVariable(variable, "Staging");
            try
            {
                var host = await new TestHost().RegisterAsync<EchoActor>(BuildEcho);

                var environment = host.Builder.HostingEnvironment;
                // ApplicationName is the service URI, and WorkRootPath is the work folder under
                // the application folder.
                Assert.Equal(("Staging", "fabric:/NORSAREL/EchoActorService"), (environment.Environment, environment.ApplicationName));
                Assert.Equal(Path.Combine(host.ApplicationFolder, "work"), environment.WorkRootPath);
            }
            finally
            {
                Environment.SetEnvironmentVariable(variable, null);
                // Restores Test, the environment the other tests rely on.
                Environment.SetEnvironmentVariable("BRILATROSF_ENVIRONMENT", "Test");
            }
        }

        [Fact]
        public async Task NoEnvironmentFails()
        {
            Environment.SetEnvironmentVariable("BRILATROSF_ENVIRONMENT", null);
            try
            {
                // Without an environment name, registration stops with
                // CanNotGetEnvironmentConfiguration.
                var error = await Assert.ThrowsAsync<BrilatroApplicationException>(() => new TestHost().RegisterAsync<EchoActor>(BuildEcho));
                Assert.Equal(EventCode.CanNotGetEnvironmentConfiguration, error.ErrorCode);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRILATROSF_ENVIRONMENT", "Test");
            }
        }

        /// <summary>
        /// Names compare without regard to case; local and development both count as development,
        /// and IsDev answers like IsDevelopment.
        /// </summary>
        [Theory]
        [InlineData("local", true, false, false, false)]
        [InlineData("DEVELOPMENT", true, false, false, false)]
        [InlineData("Test", false, true, false, false)]
        [InlineData("staging", false, false, true, false)]
        [InlineData("Production", false, false, false, true)]
        public void TheEnvironmentNamesItsKind(string name, bool development, bool test, bool staging, bool production)
        {
            var environment = new HostingEnvironment { Environment = name };

            Assert.Equal((development, development, test, staging, production),
                (environment.IsDevelopment(), environment.IsDev(), environment.IsTest(), environment.IsStaging(), environment.IsProduction()));
        }
    }

    /// <summary>
    /// Turns the environment name into the Startup:Kind setting and hands that value to services,
    /// giving interface-Test.
    /// </summary>
    public class InterfaceStartup : IStartup
    {
        private readonly IHostingEnvironment _environment;

        public InterfaceStartup(IHostingEnvironment environment) => _environment = environment;

        public void ConfigureAppConfiguration(IConfigurationBuilder builder, IServiceProvider servicesProvider) =>
            builder.AddInMemoryCollection(new Dictionary<string, string> { ["Startup:Kind"] = $"interface-{_environment.Environment}" });

        public void ConfigureServices(IServiceCollection services, IServiceProvider servicesProvider, IConfiguration config) => services.AddSingleton(new List<string> { config["Startup:Kind"] });
    }

    /// <summary>
    /// Configure throws, so the test passes only if the environment-named ConfigureTest is chosen
    /// instead; the static ConfigureServices shows static methods are accepted.
    /// </summary>
    public class ConventionStartup
    {
        public void Configure(IConfigurationBuilder builder) => throw new InvalidOperationException("ConfigureTest is chosen over Configure");

        /// <summary>
        /// Every parameter after the builder is resolved by type: the environment, the service
        /// context and the actor type information.
        /// </summary>
        public void ConfigureTest(IConfigurationBuilder builder, IHostingEnvironment environment, StatefulServiceContext context, ActorTypeInformation actorType) =>
            builder.AddInMemoryCollection(new Dictionary<string, string> { ["Startup:Kind"] = $"{environment.Environment}-{actorType.ImplementationType.Name}-{context.ServiceName}" });

        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration) => services.AddSingleton(new List<string> { configuration["Startup:Kind"] });
    }

    /// <summary>
    /// Has ConfigureServices but no Configure, which the builder rejects.
    /// </summary>
    public class NoConfigureStartup
    {
        public void ConfigureServices(IServiceCollection services)
        {
        }
    }

    /// <summary>
    /// Two Configure methods leave the choice ambiguous.
    /// </summary>
    public class OverloadedStartup
    {
        public void Configure(IConfigurationBuilder builder)
        {
        }

        public void Configure(IConfigurationBuilder builder, IHostingEnvironment environment)
        {
        }
    }

    /// <summary>
    /// A Configure that returns a value is rejected.
    /// </summary>
    public class WrongReturnStartup
    {
        public int Configure(IConfigurationBuilder builder) => 0;
    }

    /// <summary>
    /// A string cannot be resolved as a service, which gives
    /// CanNotResolveServiceInActorServiceBuilder.
    /// </summary>
    public class WrongParameterStartup
    {
        public void Configure(IConfigurationBuilder builder, string name)
        {
        }
    }

    /// <summary>
    /// An exception raised inside Configure reaches the caller as it is.
    /// </summary>
    public class ThrowingStartup
    {
        public void Configure(IConfigurationBuilder builder) => throw new FileNotFoundException("startup.json");
    }
}
