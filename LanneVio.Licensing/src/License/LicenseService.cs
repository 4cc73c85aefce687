using LanneVio.Application.Abstractions.Licensing;
using LanneVio.Shared.Contracts;
using Microsoft.Extensions.Options;

namespace LanneVio.Licensing.License;
