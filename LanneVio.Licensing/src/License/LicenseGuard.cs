using LanneVio.Application.Abstractions.Licensing;

namespace LanneVio.Licensing.License;
