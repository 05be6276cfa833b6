/*
 * On non-Windows hosts, registers data protection so key XML is stored through a
 * DirectoryXmlRepository resolved from the Autofac container, with a NullXmlEncryptor set as the
 * key encryptor.
 */
using System;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

internal static class AutofacDataProtectionExtensions
{
	public static void AddAutofacKeyRepository(this IServiceCollection services, IContainer container)
	{
		if (!OperatingSystem.IsWindows())
		{
			services.AddDataProtection().AddKeyManagementOptions(options =>
			{
				options.XmlEncryptor = new NullXmlEncryptor();

				// The lambda runs when key management options are built, so the container must be
				// able to resolve DirectoryXmlRepository by then, or Resolve throws.
				options.XmlRepository = container.Resolve<DirectoryXmlRepository>();
			});
		}
	}
}
