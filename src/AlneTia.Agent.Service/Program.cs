using AlneTia.Agent.Service;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService();
builder.Services.AddSingleton<IServiceControl, WindowsServiceControl>();
// The settings file is looked up beside the executable, not in the process's working directory.
builder.Services.AddSingleton(services => new GuardEnrollmentSeeder(
    services.GetRequiredService<ILogger<GuardEnrollmentSeeder>>(),
    Path.Combine(AppContext.BaseDirectory, "agentsettings.json"),
    GuardEnrollmentSeeder.ResolveGuardRoot(),
    services.GetRequiredService<IServiceControl>()));
builder.Services.AddHostedService<HeartbeatService>();
builder.Build().Run();
