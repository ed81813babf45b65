/*
 * Stand-in for the CMS host: the module start-up contract and the episerver.framework
 * configuration section that names the virtual-role replication type.
 */
using System;
using System.Configuration;

namespace EPiServer.Framework
{
	[AttributeUsage(AttributeTargets.Class)]
	public class InitializableModuleAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ModuleDependencyAttribute : Attribute
	{
		public ModuleDependencyAttribute(Type dependency)
		{
		}
	}

	public interface IInitializableModule
	{
		void Initialize(Initialization.InitializationEngine context);

		void Preload(string[] parameters);

		void Uninitialize(Initialization.InitializationEngine context);
	}
}

namespace EPiServer.Framework.Initialization
{
	public class InitializationEngine
	{
	}

	public class FrameworkInitialization
	{
	}
}

namespace EPiServer.Framework.Configuration
{
	public class EPiServerFrameworkSection : ConfigurationSection
	{
		private static EPiServerFrameworkSection _instance;

		// Read once: under Mono, configuration reads fail once a request has been made outside a web
		// host.
		public static EPiServerFrameworkSection Instance
		{
			get { return _instance ?? (_instance = (EPiServerFrameworkSection)ConfigurationManager.GetSection("episerver.framework")); }
		}

		[ConfigurationProperty("virtualRoles")]
		public VirtualRolesElement VirtualRoles
		{
			get { return (VirtualRolesElement)this["virtualRoles"]; }
		}
	}

	public class VirtualRolesElement : ConfigurationElement
	{
		[ConfigurationProperty("replicationType", IsRequired = true)]
		public string ReplicationType
		{
			get { return (string)this["replicationType"]; }
			set { this["replicationType"] = value; }
		}

		// The loaded setting may be changed at run time.
		public override bool IsReadOnly()
		{
			return false;
		}
	}
}
