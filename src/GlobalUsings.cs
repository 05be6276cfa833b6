global using Microsoft.AspNetCore.Http;
global using Microsoft.AspNetCore.Authorization;
global using Microsoft.AspNetCore.Mvc;
global using Microsoft.Extensions.Logging;
global using Oblatix.ManicTime.Shared.AppSettings;
global using Oblatix.ManicTime.Shared.Http;
global using Oblatix.ManicTime.Shared.Security;
global using Oblatix.ManicTime.Shared.Users;
