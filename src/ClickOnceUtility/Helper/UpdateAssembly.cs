using Mono.Cecil;
using System;
using System.Linq;
using System.Reflection;
using System.IO;

namespace ClickOnceUtility.Helper
{
    internal static class UpdateAssembly
    {
        static UpdateAssembly()
        {
            Assembly AssemblyResolve(object sender, ResolveEventArgs args)
            {
                if (sender == null) throw new ArgumentNullException(nameof(sender));
                if (args == null) throw new ArgumentNullException(nameof(args));

                // Only the simple name, the text before the first comma, is compared. For example,
                // "Mono.Cecil, Version=..." becomes "Mono.Cecil.dll" and matches.
                if (args.Name.Split(new[] { ',' }).First() + ".dll" == "Mono.Cecil.dll")
                {
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ClickOnceUtility.Mono.Cecil.dll"))
                    {
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            return Assembly.Load(ms.ToArray());
                        }
                    }
                }

                // Returning null leaves every other name to the runtime's normal resolution.
                return null;
            }

            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
        }

        internal static void GetNewAssemblyStream(Stream outputStream, Uri uri, Version version, string appName, string company)
        {
            StrongNameKeyPair GetStrongName()
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ClickOnceUtility.Key.snk"))
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return new StrongNameKeyPair(ms.ToArray());
                    }
                }
            }

            if (outputStream == null) throw new ArgumentNullException(nameof(outputStream));
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (company == null) throw new ArgumentNullException(nameof(company));
            if (appName == null) throw new ArgumentNullException(nameof(appName));
            if (version == null) throw new ArgumentNullException(nameof(version));

            // Read sharing is needed because the process itself has this file loaded.
            using (var inputStream = new FileStream(Assembly.GetExecutingAssembly().Location, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var assembly = AssemblyDefinition.ReadAssembly(inputStream))
                {
                    void RemoveNotMatchingAssemblyAttributes(Type attributeType, params object[] values)
                    {
                        // Removes each attribute of the given type whose constructor arguments
                        // include every passed value. With no values, All is vacuously true, so
                        // every attribute of that type is removed. ToList copies the matches
                        // first, so the collection is not changed while it is being enumerated.
                        assembly.CustomAttributes.Where(a => a.AttributeType.FullName == attributeType.FullName).Where(a => values.All(v => a.ConstructorArguments.Any(aa => aa.Value.Equals(v)))).ToList().ForEach(a => assembly.CustomAttributes.Remove(a));
                    }

                    void AddAssemblyAttribute(Type attributeType, params object[] values)
                    {
                        // The constructor is picked from the values' runtime types, so no value
                        // may be null. One string selects the (string) constructor, and two
                        // strings select the (string, string) one.
                        var types = values.Select(v => v.GetType()).ToArray();
                        var attribute = new CustomAttribute(assembly.MainModule.ImportReference(attributeType.GetConstructor(types)));

                        foreach (var v in values)
                        {
                            var tr = new TypeReference(v.GetType().Namespace, v.GetType().Name, assembly.MainModule, null);
                            attribute.ConstructorArguments.Add(new CustomAttributeArgument(tr, v));
                        }

                        assembly.CustomAttributes.Add(attribute);
                    }

                    RemoveNotMatchingAssemblyAttributes(typeof(AssemblyCompanyAttribute));
                    AddAssemblyAttribute(typeof(AssemblyCompanyAttribute), company);

                    RemoveNotMatchingAssemblyAttributes(typeof(AssemblyCopyrightAttribute));
                    AddAssemblyAttribute(typeof(AssemblyCopyrightAttribute), $"Copyright © {company} {DateTime.Now.Year}");

                    RemoveNotMatchingAssemblyAttributes(typeof(AssemblyProductAttribute));
                    AddAssemblyAttribute(typeof(AssemblyProductAttribute), appName);

                    RemoveNotMatchingAssemblyAttributes(typeof(AssemblyVersionAttribute));
                    assembly.Name.Version = version;
                    RemoveNotMatchingAssemblyAttributes(typeof(AssemblyFileVersionAttribute));
                    AddAssemblyAttribute(typeof(AssemblyFileVersionAttribute), version.ToString());

                    // Only metadata entries with "URL" among their arguments are dropped, so other
                    // AssemblyMetadata entries survive.
                    RemoveNotMatchingAssemblyAttributes(typeof(AssemblyMetadataAttribute), "URL");
                    AddAssemblyAttribute(typeof(AssemblyMetadataAttribute), "URL", uri.ToString());

                    // Signing with the embedded key gives the modified assembly a strong-name
                    // signature over its new contents.
                    assembly.Write(outputStream, new WriterParameters { StrongNameKeyPair = GetStrongName() });
                }
            }
        }
    }
}
