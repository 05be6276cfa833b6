global using Microsoft.AspNetCore.Authorization;
global using Microsoft.AspNetCore.Mvc;
global using Microsoft.Extensions.Logging;
global using Oblatix.ManicTime.Shared.AppSettings;
global using Oblatix.ManicTime.Shared.Http;
