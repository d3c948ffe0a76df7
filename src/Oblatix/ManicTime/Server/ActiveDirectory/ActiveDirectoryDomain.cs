/*
 * Record holding one Active Directory domain name, compared by value.
 */
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);
