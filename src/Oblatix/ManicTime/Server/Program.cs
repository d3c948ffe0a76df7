using System.Security.Cryptography;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.AspNetCore.Authentication;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Reports.Diagnostics;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class Program
{
    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Built before the host so that startup steps below can resolve services from it directly.
        var container = BuildContainer(builder.Configuration);
        // The host's services live in a child scope of this container, so both share the same
        // singletons.
        builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
        // Host and container then log through one logger factory instead of two.
        builder.Services.Replace(ServiceDescriptor.Singleton(container.Resolve<ILoggerFactory>()));
        builder.Services.AddDataProtectionKeyStorage(container);
        builder.Services.AddControllers().AddNewtonsoftJson();
        builder.Services.AddApplicationInsightsTelemetry();
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
        // Basic is the default scheme, so UseAuthentication runs it on every request.
        builder.Services.AddAuthentication(ManicTimeAuthenticationModule.Scheme)
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(ManicTimeAuthenticationModule.Scheme, null);
        builder.Services.AddHostedService<StartupServicesHost>();

        var app = builder.Build();
        // Runs after Build and before RunAsync, so the key and IV are set before any request is
        // served.
        SetDataProtectionCryptoKey(container.Resolve<GlobalAppSettings>().GetSnapshot().DataDir());
        // Also before RunAsync, so the first request already finds the administrator.
        await CreateAdministratorAsync(container, app.Configuration);

        app.ConfigureAppInsights();
        // Placed before authentication and the endpoints so it catches denials thrown anywhere
        // after it.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (OperationNotAuthorizedException) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        });
        // Authentication must come first, because authorization reads the user it sets.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseUi();
        app.MapControllers();
        app.MapUiRequests();
        await app.RunAsync();
    }

    private static IContainer BuildContainer(IConfiguration configuration)
    {
        var services = new ServiceCollection();
        services.AddLogging(a => a.AddConfiguration(configuration.GetSection("Logging")).AddConsole());
        services.AddHttpContextAccessor();
        services.AddSingleton(TimeProvider.System);

        var builder = new ContainerBuilder();
        // Populated first. In Autofac a later registration of the same service wins over these.
        builder.Populate(services);
        builder.RegisterInstance(configuration).As<IConfiguration>();
        builder.RegisterModule<AppServicesModule>();
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterPrimaryTeams();
        builder.RegisterActiveDirectory();
        builder.RegisterType<JsonStore>().SingleInstance();
        builder.RegisterType<GlobalAppSettings>().SingleInstance();
        // Not a single instance, so each resolve takes a new snapshot.
        builder.Register(a => a.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterType<FileXmlRepository>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.Register(a => a.Resolve<TeamDatabase>().Saved).As<IObservable<TeamSaved>>();
        builder.RegisterAssemblyTypes(typeof(Program).Assembly).AsClosedTypesOf(typeof(IRequestHandler<,>));
        builder.RegisterType<TranslationCache>().SingleInstance();
        builder.RegisterType<EmailReportModelFactory>().SingleInstance();
        builder.RegisterType<UserPickerUsersAndTeamsProvider>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<DocumentFingerprintProvider>().SingleInstance();
        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<HashedApiKeyProvider>().SingleInstance();
        // As a single instance, the choice is made once, from the settings at first resolve. A
        // later multitenancy change is not picked up while running.
        builder.Register<IWebCatApiKeyProvider>(a => a.Resolve<GlobalAppSettings>().GetSnapshot().MultitenancyEnabled()
            ? a.Resolve<CloudWebCatApiKeyProvider>()
            : a.Resolve<HashedApiKeyProvider>()).SingleInstance();
        // Also AsSelf, because startup code resolves UserService directly.
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>().SingleInstance();
        builder.RegisterType<VisibleUsersChecker>().SingleInstance();
        return builder.Build();
    }

    /// <summary>
    /// The data-protection key files are encrypted with a key and IV made once and kept in the data
    /// directory.
    /// </summary>
    private static void SetDataProtectionCryptoKey(string dataDir)
    {
        var path = Path.Combine(dataDir, "dp-keys.bin");
        if (!File.Exists(path))
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dataDir);
            // 48 random bytes, split below into a 32-byte AES key and a 16-byte IV. The file is
            // written only once.
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(48));
        }

        var bytes = File.ReadAllBytes(path);
        XmlAesCrypto.SetKey(bytes[..32]);
        XmlAesCrypto.SetIv(bytes[32..]);
    }

    /// <summary>
    /// On the first start, with no users yet, the administrator named by configuration is created
    /// and unlocked with the configured password, and given the role that grants every operation.
    /// </summary>
    private static async Task CreateAdministratorAsync(IContainer container, IConfiguration configuration)
    {
        var userName = configuration["Admin:UserName"];
        // Runs only when an admin name is configured and the user database is empty. Any existing
        // user skips it.
        if (string.IsNullOrEmpty(userName) || (await container.Resolve<IUserDatabase>().GetAllUsersAsync(default)).Length > 0)
            return;

        var userService = container.Resolve<UserService>();
        var tokenGenerator = container.Resolve<TokenGenerator>();
        // The user is created with this lock secret and unlocked by passing the same one.
        var lockSecret = tokenGenerator.Generate();
        await userService.CreateUserAsync(userService.CreateUserSource(userName, userName, lockSecret: lockSecret), default);
        var user = await userService.UnlockUserAsync(userService.CreateUserSource(userName, userName, configuration["Admin:Password"],
            tokenGenerator.Generate(), tokenGenerator.Generate(), lockSecret), default);
        // GetValues gives the operations that exist now. Operations added later are not in the
        // saved role.
        await container.Resolve<ServerRoleDatabase>().SaveAsync(
            new ServerRole(0, "Administrator", Enum.GetValues<Operation>(), [user.UserId]), default);
    }
}

/// <summary>
/// Starts every registered <see cref="IStartupService"/> with the host and stops them with it.
/// </summary>
public class StartupServicesHost(IEnumerable<IStartupService> startupServices) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Started in registration order, each awaited before the next.
        foreach (var startupService in startupServices)
            await startupService.StartAsync(cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopped in the same order, not in reverse.
        foreach (var startupService in startupServices)
            await startupService.StopAsync(cancellationToken);
    }
}
