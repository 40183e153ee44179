using System.ServiceProcess;
using CybeVo.Infrastructure.Scheduling;

// CybeVo — the background scheduler.
//
// Runs as a Windows Service (or a console app, for testing). It walks over the
// configured backup jobs each pass and runs whatever is due — the same scheduler
// the app uses, held back only while the installed licence doesn't allow backups.
var builder = Host.CreateApplicationBuilder(args);
// Does nothing outside the service control manager, so the same build also runs as a console app.
builder.Services.AddWindowsService(options => options.ServiceName = "CybeVoScheduler");

// An optional first argument overrides the jobs file path.
var jobsFile = args.Length > 0 ? args[0] : JobStore.DefaultJobsPath();
builder.Services.AddHostedService(sp => new SchedulerWorker(jobsFile, sp.GetRequiredService<ILogger<SchedulerWorker>>()));

builder.Build().Run();
