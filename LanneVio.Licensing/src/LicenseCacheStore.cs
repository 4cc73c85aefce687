using System.Security.Cryptography;
using System.Text.Json;
using LanneVio.Application.Abstractions.Licensing;

namespace LanneVio.Licensing;
