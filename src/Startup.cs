/*
 * Sets up the identity server's services and HTTP pipeline for the generic host. ConfigureServices
 * first binds and validates the configuration sections and registers them as singletons, storing
 * the HTTP server settings and API resources on the instance, and then uses those stored values to
 * build the IdentityServer login, logout and error URLs, the signing credential and the in-memory
 * API resources. The custom stores, validators, repositories and services are also registered
 * there. Configure then builds the middleware pipeline, which ends in the single-page React
 * client. ConfigureLogging is a static Serilog setup that the host builder uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Hosting;
using Ixdalin.Ace.Hosting.Common;
using Ixdalin.Ace.Hosting.Configuration;
using Ixdalin.Ace.Hosting.Constants;
using Ixdalin.Ace.Hosting.Middleware;
using Ixdalin.Ace.Hosting.Queries;
using Ixdalin.Ace.IdentityServer.Configuration;
using Ixdalin.Ace.IdentityServer.Policies;
using Ixdalin.Ace.IdentityServer.Repositories;
using Ixdalin.Ace.IdentityServer.Services;
using Ixdalin.Ace.IdentityServer.Validators;
using IdentityServer4.Configuration;
using IdentityServer4.Events;
using IdentityServer4.Models;
using IdentityServer4.Services;
using IdentityServer4.Stores;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.SpaServices.ReactDevelopmentServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Ixdalin.Ace.IdentityServer
{
    public class Startup
    {
        /// <summary>
        /// Both values are supplied by the host, which constructs this class through UseStartup.
        /// </summary>
        public Startup(IHostEnvironment environment, IConfiguration configuration)
        {
            this.CurrentEnvironment = environment;
            this.Configuration = configuration;
        }

        public IHostEnvironment CurrentEnvironment { get; }

        public IConfiguration Configuration { get; }

        /// <summary>
        /// Stays null until ConfigureOptions has run; ConfigureServices reads it to build the
        /// endpoint URL and the signing certificate.
        /// </summary>
        public HttpServerConfiguration HttpServerConfiguration { get; private set; }

        /// <summary>
        /// Set by ConfigureOptions and passed on to Config.CreateApiResources.
        /// </summary>
        public ApiResources ApiResources { get; private set; }

        /// <summary>
        /// Register services
        /// </summary>
        /// <param name="services"></param>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IConfiguration>(this.Configuration);
            // Must run before anything below, because it sets HttpServerConfiguration and
            // ApiResources, which are read further down this method.
            this.ConfigureOptions(services);

            services.AddSingleton<IConnectionStringProvider, ConnectionStringProvider>();

            // Register validators
            services.AddTransient<IHashValidator, AceHashValidator>();

            // Register providers
            services.AddTransient<IClaimsProvider, ClaimsProvider>();

            // Register stores
            services.AddSingleton<IClientStore, CustomClientStore>();

            // Register services
            services.AddTransient<IProfileService, CustomProfileService>();

            // Register validators
            services.AddTransient<IResourceOwnerPasswordValidator, CustomResourceOwnerPasswordValidator>();
            // These types are registered here with their interfaces and also handed to the
            // IdentityServer builder below, so they can be resolved through either.
            services.AddTransient<ICustomTokenRequestValidator, CustomTokenRequestValidator>();

            // Repositories
            services.AddTransient<IClientRepository, ClientRepository>();
            services.AddTransient<IUserRepository, UserRepository>();
            services.AddTransient<IDivisionRepository, DivisionRepository>();

            // Services
            services.AddTransient<IUserService, UserService>();

            services.AddSingleton<ICorsPolicyService, CustomCorsPolicyService>();

            services.AddControllers();

            var endpoint = this.HttpServerConfiguration.GetHttpsEndpoint();
            var endpointUrl = endpoint.Scheme + "://" + endpoint.Host + ":" + endpoint.Port;

            IEnumerable<IdentityServer4.Models.ApiResource> apiResources = Config.CreateApiResources(this.ApiResources, CurrentEnvironment);

            services.AddIdentityServer(options =>
            {
                // With these flags set, IdentityServer raises its success, failure and error
                // events to the event service.
                options.Events.RaiseSuccessEvents = true;
                options.Events.RaiseFailureEvents = true;
                options.Events.RaiseErrorEvents = true;

                options.UserInteraction.LoginUrl = endpointUrl + "/login";
                options.UserInteraction.LogoutUrl = endpointUrl + "/logout";
                options.UserInteraction.ErrorUrl = endpointUrl + "/error";
            })
                .AddSigningCredential(CertificateHelper.GetSigningCertificate(HttpServerConfiguration, !CurrentEnvironment.IsDevelopment()), "RS256")
                .AddInMemoryApiResources(apiResources)
                .AddInMemoryIdentityResources(Config.GetIdentityResources())
                .AddExtensionGrantValidator<DelegationGrantValidator>()
                .AddClientStore<CustomClientStore>()
                .AddResourceOwnerValidator<CustomResourceOwnerPasswordValidator>()
                .AddProfileService<CustomProfileService>()
                .AddCustomTokenRequestValidator<CustomTokenRequestValidator>();

            // ReturnUrlParser customization
            services.AddTransient<IReturnUrlParser, Validators.ReturnUrlParser>();

            // In production, the React files will be served from this directory
            services.AddSpaStaticFiles(configuration =>
            {
                // Used by UseSpaStaticFiles, which serves the built React client from this folder.
                configuration.RootPath = "ClientApp/build";
            });
        }

        /// <summary>
        /// Configure middleware
        /// </summary>
        /// <param name="app"></param>
        public void Configure(IApplicationBuilder app)
        {
            // Development shows the detailed exception page; any other environment sends errors to
            // "/Error" and adds the HSTS header.
            if (CurrentEnvironment.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            app.UseHttpsRedirection();
            // Runs after the HTTPS redirect and before IdentityServer, so it sees every request
            // that reaches the protocol endpoints.
            app.UseMiddleware<HostFilteringMiddleware>();

            // IdentityServer comes before routing, so its protocol endpoints are handled ahead of
            // the controllers.
            app.UseIdentityServer();
            app.UseRouting();

            app.UseSpaStaticFiles();

            // Placed between UseRouting and UseEndpoints, as ASP.NET Core endpoint routing
            // requires, so that authorization can see the endpoint that was picked.
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            // Added last, so it answers only the requests that no earlier middleware or controller
            // handled. In development it starts the React dev server with the npm "start" script
            // from the ClientApp folder.
            app.UseSpa(spa =>
            {
                spa.Options.SourcePath = "ClientApp";

                if (CurrentEnvironment.IsDevelopment())
                {
                    spa.UseReactDevelopmentServer(npmScript: "start");
                }
            });
        }

        /// <summary>
        /// Each section is bound and used without a null check, so every section read here has to
        /// be present in configuration. Its validation calls run before anything is registered, so
        /// invalid settings stop startup.
        /// </summary>
        protected virtual void ConfigureOptions(IServiceCollection services)
        {
            // HttpServer
            var httpServerConfig = this.Configuration.GetSection("HttpServer").Get<HttpServerConfiguration>();
            // The flag is true outside development, so validation takes the stricter production
            // path.
            httpServerConfig.ValidateConfiguration(!CurrentEnvironment.IsDevelopment());
            services.AddSingleton(httpServerConfig);
            this.HttpServerConfiguration = httpServerConfig;

            // HostingOptions
            var hostingOptions = this.Configuration.GetSection("HostingOptions").Get<HostingOptions>();
            services.AddSingleton(hostingOptions);

            // ApiResources
            var apiResources = this.Configuration.GetSection("ApiResources").Get<ApiResources>();
            apiResources.ValidateConfiguration(CurrentEnvironment);
            services.AddSingleton(apiResources);
            this.ApiResources = apiResources;

            // ClientOptions
            var clientOptions = this.Configuration.GetSection("ClientOptions").Get<ClientOptions>();
            foreach (var client in clientOptions.Clients)
            {
                var clientValue = client.Value;
                // Configured secrets are replaced by their SHA-256 hashes, keeping description and
                // expiration, so the registered ClientOptions hold only hashed secrets. Clients
                // that do not require a secret are left unchanged.
                if (clientValue.RequireClientSecret)
                {
                    clientValue.ClientSecrets = clientValue.ClientSecrets
                        .Select(secret => new IdentityServer4.Models.Secret(secret.Value.Sha256(), secret.Description, secret.Expiration)).ToList();
                }
            }
            services.AddSingleton(clientOptions);

            // DatabaseOptions
            var databaseOptions = this.Configuration.GetSection("DatabaseOptions").Get<DatabaseOptions>();
            // The connection string is rewritten using the certificate-trust flag and the initial
            // catalog before it is registered.
            databaseOptions.ConnectionString = ConnectionStringHelper.TransformAceConnectionString(databaseOptions.ConnectionString, databaseOptions.TrustDbCertificate, databaseOptions.InitialCatalog);
            // This removes the process environment variable once its value has been read into the
            // options object above.
            Environment.SetEnvironmentVariable("DatabaseOptions:ConnectionString", null);
            services.AddSingleton(databaseOptions);
        }

        /// <summary>
        /// Writes to a daily rolling file with the same size limit, rollover and 7-file retention
        /// as the second logger set up in Program, and to the console with a full timestamp.
        /// </summary>
        public static void ConfigureLogging(HostBuilderContext hostContext, LoggerConfiguration config)
        {
            config
                .ReadFrom.Configuration(hostContext.Configuration) // Read configuration
                .Enrich.FromLogContext()
                .WriteTo.File(
                    PathConstants.LogPath + "/" + hostContext.HostingEnvironment.ApplicationName + "-.log",
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 100000000,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 7);
            config
                .WriteTo.Console(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}");
        }
    }
}
