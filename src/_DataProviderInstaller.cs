/*
 * Registers or removes ADO.NET data provider factories in the .NET Framework 4 machine.config, and
 * copies or deletes their assemblies under the GAC_MSIL folder, according to a /install or
 * /uninstall argument. DbProviderInstaller reads provider descriptions from ProviderInstaller.xml
 * in the current directory and fills in each assembly's version and public key token by loading
 * the file. MachineConfig reads the system machine.config to learn which provider names are
 * already registered. Main compares the two sets by lower-cased name and then runs a fixed chain
 * of steps: copy machine.config to a local working copy plus a .bak, change the GAC files and the
 * working copy, copy it back over the system file, and delete the working copy. Each step logs its
 * exception and returns false, and the chain stops at the first false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace DataProvider.Installer
{
    /// <summary>
    /// One data provider, read either from the configuration file or from a DbProviderFactories add
    /// entry; the assembly-qualified type name is held split into its parts, and AssemblyType
    /// rebuilds it.
    /// </summary>
    class DbProvider
    {
        /// <summary>
        /// Keys that the constructor matches, ignoring case, against the key=value parts of a type
        /// string.
        /// </summary>
        private const string KeywordVersion = "version";
        private const string KeywordCulture = "culture";
        private const string KeywordPublicKeyToken = "publickeytoken";

        public string Name { get; }
        public string Invariant { get; }
        public string Description { get; }
        /// <summary>
        /// Set true for providers read from machine.config, and by Main for configured providers
        /// that are already registered.
        /// </summary>
        public bool Installed { get; set; }

        public string Type { get; set; }
        public string Assembly { get; set; }
        public string Version { get; set; }
        public string Culture { get; set; }
        public string PublicKeyToken { get; set; }
        public string AssemblyType { 
            get { 
                return Type + ", " + 
                    Assembly + 
                    ", Version=" + Version + 
                    ", Culture=" + Culture + 
                    ", PublicKeyToken=" + PublicKeyToken; }
        }

        public string File { get; set; }
        /// <summary>
        /// File names of extra assemblies that are copied beside File; it is set only for providers
        /// built by DbProviderInstaller and stays null for those parsed from machine.config.
        /// </summary>
        public List<string> Dependencies { get; set; }

        /// <summary>
        /// A null or empty type string leaves all type parts null; DbProviderInstaller builds its
        /// entries this way and then sets the parts itself.
        /// </summary>
        public DbProvider(string szName, string szInvariant, string szDescription, string szType, bool bInstalled)
        {
            Name = szName;
            Invariant = szInvariant;
            Description = szDescription;
            Installed = bInstalled;

            if ((szType != null) && (szType.Length > 0))
            {
                string[] szAssemblyTmp = szType.Split(',');
                int i = 1;
                foreach (string szVal in szAssemblyTmp)
                {
                    // Only spaces are trimmed, so a tab or line break next to a comma stays in the
                    // value.
                    string szValTmp = szVal.Trim(' ');
                    if (i == 1)
                        Type = szValTmp;
                    else if (i == 2)
                        Assembly = szValTmp;
                    else if (szVal.Contains("="))
                    {
                        // Only the text between the first and second equals sign is kept as the
                        // value; a part with an unknown key is ignored, and so is a third or later
                        // part without '='.
                        string[] szValDetail = szValTmp.Split('=');
                        if (string.Compare(szValDetail[0], KeywordVersion, true) == 0)
                            Version = szValDetail[1];
                        else if (string.Compare(szValDetail[0], KeywordCulture, true) == 0)
                            Culture = szValDetail[1];
                        else if (string.Compare(szValDetail[0], KeywordPublicKeyToken, true) == 0)
                            PublicKeyToken = szValDetail[1];
                    }
                    i++;
                }
            }
        }
    }

    /// <summary>
    /// Loads the provider list from ProviderInstaller.xml once, in the constructor, and keeps it
    /// keyed by lower-cased name, together with a flag that tells Main whether the list can be
    /// used.
    /// </summary>
    class DbProviderInstaller
    {
        /// <summary>
        /// A relative name, so it is resolved against the current working directory, not the
        /// executable's folder.
        /// </summary>
        private const string DbProviderInstallerFileName = "ProviderInstaller.xml";
        private const string KeywordProviderInstaller = "providerinstaller";
        private const string KeywordProvider = "provider";
        private const string KeywordName = "name";
        private const string KeywordInvariant = "invariant";
        private const string KeywordDescription = "description";
        private const string KeywordType = "type";
        private const string KeywordAssembly = "assembly";
        private const string KeywordCulture = "culture";
        private const string KeywordFile = "file";
        private const string KeywordDependency = "dependency";

        /// <summary>
        /// Keyed by provider name in lower case, the same keys
        /// MachineConfig.GetInstalledProvidersFromOriginal uses, so Main can compare the two
        /// dictionaries directly.
        /// </summary>
        public Dictionary<string, DbProvider> DictionaryDbProviders { get; }
        /// <summary>
        /// True only when at least one provider was added, no provider element was incomplete and
        /// nothing threw. A duplicate name is skipped without changing the flag, and a file with no
        /// provider elements leaves it false.
        /// </summary>
        public bool IsConfigurationOK { get; }

        public DbProviderInstaller()
        {
            IsConfigurationOK = false;
            DictionaryDbProviders = new Dictionary<string, DbProvider>();

            XmlDocument xdoc = new XmlDocument();

            try
            {
                // A failure here or in the assembly lookups below lands in the catch, so an
                // unreadable file, or an assembly that cannot be loaded, disables the whole
                // configuration.
                xdoc.Load(DbProviderInstallerFileName);

                // providerinstaller/provider
                foreach (XmlElement xeProvider in xdoc.SelectNodes("//" + KeywordProviderInstaller + "/" + KeywordProvider))
                {
                    // GetAttribute returns an empty string rather than null when the attribute is
                    // missing, so the name always passes the null test below.
                    string szName = xeProvider.GetAttribute(KeywordName);
                    string szInvariant = null;
                    string szDescription = null;
                    string szType = null;
                    string szAssembly = null;
                    string szCulture = null;
                    string szFile = null;
                    List<string> listDependency = new List<string>();

                    // Comments and text nodes inside a provider fall through the switch below
                    // by their names ("#comment", "#text"), like unknown elements.
                    foreach (XmlNode xnProviderDetail in xeProvider.ChildNodes)
                    {
                        // Child element names are lower-cased before matching, so <Invariant> and
                        // <INVARIANT> both count. When an element repeats, its last value wins,
                        // except dependency, which collects every occurrence in order.
                        switch (xnProviderDetail.Name.ToLower())
                        {
                            case KeywordInvariant:
                                szInvariant = xnProviderDetail.InnerText;
                                break;
                            case KeywordDescription:
                                szDescription = xnProviderDetail.InnerText;
                                break;
                            case KeywordType:
                                szType = xnProviderDetail.InnerText;
                                break;
                            case KeywordAssembly:
                                szAssembly = xnProviderDetail.InnerText;
                                break;
                            case KeywordCulture:
                                szCulture = xnProviderDetail.InnerText;
                                break;
                            case KeywordFile:
                                szFile = xnProviderDetail.InnerText;
                                break;
                            case KeywordDependency:
                                listDependency.Add(xnProviderDetail.InnerText);
                                break;
                        }
                    }

                    // Every field except the dependency list must be present. The first provider
                    // that lacks one clears the flag and stops the reading; providers after it are
                    // not loaded, while those before it stay in the dictionary.
                    if ((szName != null) && (szInvariant != null) && (szDescription != null) && (szType != null) && (szAssembly != null) && (szCulture != null) && (szFile != null))
                    {
                        string szNameTolower = szName.ToLower();
                        // A second provider with the same name in any letter case is skipped, and
                        // the first one read is kept.
                        if (!DictionaryDbProviders.ContainsKey(szNameTolower))
                        {
                            DbProvider dbp = new DbProvider(szName, szInvariant, szDescription, null, false);
                            dbp.Type = szType;
                            dbp.Assembly = szAssembly;
                            dbp.Culture = szCulture;
                            dbp.File = szFile;
                            dbp.Version = GetVersionFromAssembly(szFile);
                            dbp.PublicKeyToken = GetPublicKeyTokenFromAssembly(szFile);
                            dbp.Dependencies = listDependency;

                            DictionaryDbProviders.Add(szNameTolower, dbp);

                            IsConfigurationOK = true;
                        }
                    }
                    else
                    {
                        IsConfigurationOK = false;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception's source and message are logged; the dictionary keeps
                // whatever was added before the failure.
                Program.Log(e);
                IsConfigurationOK = false;
            }
        }

        /// <summary>
        /// Returns the assembly's public key token as lower-case hex, two digits per byte, so an
        /// eight-byte token gives sixteen characters; an unsigned assembly gives "None". The
        /// assembly is loaded into a separate AppDomain that the finally block unloads, and a load
        /// failure reaches the caller after that unload.
        /// </summary>
        public static string GetPublicKeyTokenFromAssembly(string assemblyPath)
        {
            string szToken = string.Empty;

            AppDomain appDomain = AppDomain.CreateDomain("temp");

            byte[] tokenBytes;
            try
            {
                AssemblyName an = new AssemblyName();
                an.CodeBase = assemblyPath;
                // Setting only CodeBase on an otherwise empty AssemblyName makes the load locate
                // the assembly by file path instead of by display name.
                Assembly assembly = appDomain.Load(an);

                tokenBytes = assembly.GetName().GetPublicKeyToken();
            }
            finally
            {
                // The name is read before unloading; the byte array is already copied into this domain
                // by then. A failed load unloads the domain too.
                AppDomain.Unload(appDomain);
            }

            if ((tokenBytes == null) || (tokenBytes.Length == 0))
                szToken = "None";
            else
            {
                for (int i = 0; i < tokenBytes.Length; i++)
                    szToken += string.Format("{0:x2}", tokenBytes[i]);
            }
            return szToken;
        }

        public static string GetVersionFromAssembly(string assemblyPath)
        {
            AppDomain appDomain = AppDomain.CreateDomain("temp");

            string version;
            try
            {
                AssemblyName an = new AssemblyName();
                an.CodeBase = assemblyPath;

                Assembly assembly = appDomain.Load(an);

                version = assembly.GetName().Version.ToString(4);
            }
            finally
            {
                AppDomain.Unload(appDomain);
            }

            return version;
        }
    }

    /// <summary>
    /// Works on the machine.config of the 32-bit .NET Framework 4 folder and on the GAC_MSIL
    /// folder. The edit methods change a working copy named machine.config in the current
    /// directory, so Main calls CopyOriginalToLocal first, CopyLocalToOriginal after the edits and
    /// RemoveLocal last. Each bool method returns false when its input file is missing or when it
    /// catches and logs an exception.
    /// </summary>
    class MachineConfig
    {
        /// <summary>
        /// Environment variables are expanded at each use, so %SystemRoot% becomes the Windows
        /// folder at run time.
        /// </summary>
        private const string MachineConfigPath = @"%SystemRoot%\Microsoft.NET\Framework\v4.0.30319\CONFIG\";
        private const string MachineConfigFileName = "machine.config";

        /// <summary>
        /// Root of the .NET 4 GAC for platform-neutral assemblies; CopyDlls and RemoveDll build the
        /// invariant and version folders beneath it.
        /// </summary>
        private const string GAC_MSIL =
            @"%SystemRoot%\Microsoft.NET\assembly\GAC_MSIL\";

        private const string KeywordConfiguration = "configuration";
        private const string KeywordSystemData = "system.data";
        private const string KeywordDbProviderFactories = "DbProviderFactories";
        private const string KeywordAdd = "add";
        private const string KeywordName = "name";
        private const string KeywordInvariant = "invariant";
        private const string KeywordDescription = "description";
        private const string KeywordType = "type";

        public MachineConfig()
        {

        }

        /// <summary>
        /// Copies the system machine.config to machine.config in the current directory, and with
        /// bAddBackup also to machine.config.bak. It returns false without logging when the system
        /// file does not exist.
        /// </summary>
        public bool CopyOriginalToLocal(bool bAddBackup)
        {
            string szOriginalMachineConfigPath = Environment.ExpandEnvironmentVariables(MachineConfigPath + MachineConfigFileName);
            if (!File.Exists(szOriginalMachineConfigPath))
                return false;

            try
            {
                if (bAddBackup)
                {
                    // The backup is written before the working copy and is never deleted by this
                    // class, so it holds the system file as it was at the start of the latest run.
                    File.Copy(szOriginalMachineConfigPath, MachineConfigFileName + ".bak", true);
                    Program.Log("Backup '" + szOriginalMachineConfigPath + "' to '" + MachineConfigFileName + ".bak" + "' completed");
                }

                // Overwriting is allowed, so a working copy left by an earlier failed run is
                // replaced by the current system file.
                File.Copy(szOriginalMachineConfigPath, MachineConfigFileName, true);
                Program.Log("Copy '" + szOriginalMachineConfigPath + "' to '" + MachineConfigFileName + "' completed");
            }
            catch (Exception e)
            {
                Program.Log(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the working copy. It returns false without logging when the file is already
        /// gone, and Main treats that as a failed run.
        /// </summary>
        public bool RemoveLocal()
        {
            if (!File.Exists(MachineConfigFileName))
                return false;

            try
            {
                File.Delete(MachineConfigFileName);
                Program.Log("Local file '" + MachineConfigFileName + "' deleted");
            }
            catch (Exception e)
            {
                Program.Log(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overwrites the system machine.config with the working copy, which needs write access to
        /// the Windows folder; nothing is copied when the working copy is missing.
        /// </summary>
        public bool CopyLocalToOriginal()
        {
            string szOriginalMachineConfigPath = Environment.ExpandEnvironmentVariables(MachineConfigPath + MachineConfigFileName);
            if (!File.Exists(MachineConfigFileName))
                return false;

            try
            {
                File.Copy(MachineConfigFileName, szOriginalMachineConfigPath, true);
                Program.Log("Copy '" + MachineConfigFileName + "' to '" + szOriginalMachineConfigPath + "' completed");
            }
            catch (Exception e)
            {
                Program.Log(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds one entry for each DbProviderFactories add element of the system machine.config,
        /// keyed by lower-cased name and marked installed. If two entries differ only in case, or a
        /// name is already in the passed dictionary, Add throws; the catch then returns false and
        /// leaves in place the entries added so far.
        /// </summary>
        public bool GetInstalledProvidersFromOriginal(ref Dictionary<string, DbProvider> dictionaryProviders)
        {
            string szOriginalMachineConfigPath = Environment.ExpandEnvironmentVariables(MachineConfigPath + MachineConfigFileName);
            if (!File.Exists(szOriginalMachineConfigPath))
                return false;

            XmlDocument xdoc = new XmlDocument();

            try
            {
                xdoc.Load(szOriginalMachineConfigPath);

                // configuration/system.data/DbProviderFactories/add
                foreach (XmlElement xe in xdoc.SelectNodes("//" + KeywordConfiguration + "/" + KeywordSystemData + "/" + KeywordDbProviderFactories + "/" + KeywordAdd))
                {
                    string szName = xe.GetAttribute(KeywordName);
                    string szInvariant = xe.GetAttribute(KeywordInvariant);
                    string szDescription = xe.GetAttribute(KeywordDescription);
                    string szType = xe.GetAttribute(KeywordType);

                    // The DbProvider constructor splits the type string, so Version, Culture and
                    // PublicKeyToken come from the registered entry, not from any assembly file.
                    dictionaryProviders.Add(szName.ToLower(), new DbProvider(szName, szInvariant, szDescription, szType, true));
                }
            }
            catch (Exception e)
            {
                Program.Log(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends one add element per provider to the DbProviderFactories section of the working
        /// copy and saves it. Whitespace nodes are inserted by hand around each element so the
        /// saved file stays indented. The save goes through a temporary file, which is then
        /// rewritten line by line into machine.config.
        /// </summary>
        public bool RegisterToLocal(List<DbProvider> listDbProviderToInstall)
        {
            XmlDocument xdoc = new XmlDocument();

            // Preserve whitespace for proper indent order.
            xdoc.PreserveWhitespace = true;

            try
            {
                // If the working copy has no configuration/system.data/DbProviderFactories
                // section, the node selected below is null and its first use throws, which the
                // catch turns into false.
                xdoc.Load(MachineConfigFileName);

                // configuration/system.data/DbProviderFactories/
                XmlNode xnDbProviderFactories = xdoc.DocumentElement.SelectSingleNode("//" + KeywordConfiguration + "/" + KeywordSystemData + "/" + KeywordDbProviderFactories);

                // No duplicate check is made here; Main passes only providers whose names it did
                // not find in the system file.
                foreach (DbProvider dbp in listDbProviderToInstall)
                {
                    XmlElement xeNewElement = xdoc.CreateElement(KeywordAdd);
                    xeNewElement.SetAttribute(KeywordName, dbp.Name);
                    xeNewElement.SetAttribute(KeywordInvariant, dbp.Invariant);
                    xeNewElement.SetAttribute(KeywordDescription, dbp.Description);
                    xeNewElement.SetAttribute(KeywordType, dbp.AssemblyType);

                    //Add the node to the document.
                    XmlSignificantWhitespace t = null;

                    // Start on a new line when the element is empty
                    if (!xnDbProviderFactories.HasChildNodes)
                    {
                        // For an empty section such as <DbProviderFactories />, the first entry
                        // starts on its own line. With one provider the section becomes a CRLF,
                        // twelve spaces, the element and a CRLF, and after the loop eight spaces
                        // put the closing tag at the section's indent.
                        t = xdoc.CreateSignificantWhitespace("\r\n");
                        xnDbProviderFactories.AppendChild(t);
                    }

                    // Each entry gets twelve spaces of indent before it and a CRLF after it.
                    t = xdoc.CreateSignificantWhitespace("            ");
                    xnDbProviderFactories.AppendChild(t);
                    xnDbProviderFactories.AppendChild(xeNewElement);
                    t = xdoc.CreateSignificantWhitespace("\r\n");
                    xnDbProviderFactories.AppendChild(t);

                    Program.Log("Add '" + dbp.Name + "' entry in '" + KeywordConfiguration + "/" + KeywordSystemData + "/" + KeywordDbProviderFactories + "' section");
                }

                // Added once, after all the entries, so that the closing tag that follows is
                // indented by eight spaces.
                xnDbProviderFactories.AppendChild(xdoc.CreateSignificantWhitespace("        "));

                // XmlDocument writes empty elements as <add ... />; saving to a temporary file
                // lets the copy loop below drop that space while it writes the real file.
                xdoc.Save(MachineConfigFileName + ".tmp");

                // Remove space in empty node (Ex:<add/>)
                try
                {
                    using (StreamReader s = File.OpenText(MachineConfigFileName + ".tmp"))
                    using (StreamWriter d = File.CreateText(MachineConfigFileName))
                    {
                        while (!s.EndOfStream)
                        {
                            string sz = s.ReadLine();
                            // The replacement applies to every line of the file, not only to the
                            // new entries, and each line is written back with the writer's
                            // newline.
                            sz = sz.Replace(" />", "/>");
                            d.WriteLine(sz);
                        }
                    }
                }
                finally
                {
                    // The temporary file is deleted even when the rewrite throws, and the
                    // exception still reaches the outer catch.
                    File.Delete(MachineConfigFileName + ".tmp");
                }

                Program.Log("Local '" + MachineConfigFileName + "' updated for registered");
            }
            catch (Exception e)
            {
                Program.Log(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes from the working copy every add element whose name matches a listed provider,
        /// ignoring case, together with the indentation before it. It then saves the file the same
        /// way RegisterToLocal does.
        /// </summary>
        public bool UnregisterToLocal(List<DbProvider> listDbProviderToUninstall)
        {
            XmlDocument xdoc = new XmlDocument();

            // Preserve whitespace to proper indent order.
            xdoc.PreserveWhitespace = true;

            try
            {
                // Loads the working copy, which Main has just refreshed from the system file.
                xdoc.Load(MachineConfigFileName);

                // configuration/system.data/DbProviderFactories/
                XmlNode xnDbProviderFactories = xdoc.DocumentElement.SelectSingleNode("//" + KeywordConfiguration + "/" + KeywordSystemData + "/" + KeywordDbProviderFactories);

                // Matches are gathered first and removed in a second pass, so the document does
                // not change while the SelectNodes results are being enumerated.
                List<XmlElement> listNodeToRemove = new List<XmlElement>();

                // configuration/system.data/DbProviderFactories/add/
                foreach (XmlElement xeProvider in xdoc.SelectNodes("//" + KeywordConfiguration + "/" + KeywordSystemData + "/" + KeywordDbProviderFactories + "/" + KeywordAdd))
                {
                    string szName = xeProvider.GetAttribute(KeywordName);

                    foreach (DbProvider dbp in listDbProviderToUninstall)
                    {
                        // A case-insensitive match. The break stops at the first matching
                        // provider, but several add elements with the same name are each
                        // collected.
                        if (string.Compare(szName, dbp.Name, true) == 0)
                        {
                            listNodeToRemove.Add(xeProvider);
                            Program.Log("Found '" + szName + "' entry to remove in '" + KeywordConfiguration + "/" + KeywordSystemData + "/" + KeywordDbProviderFactories + "' section");
                            break;
                        }
                    }
                }

                foreach (XmlElement xe in listNodeToRemove)
                {
                    // We remove space first
                    XmlNode xnPreviousSibling = xe.PreviousSibling;
                    // Removes the indentation before the entry so no blank gap is left.
                    if ((xnPreviousSibling != null) && (xnPreviousSibling.NodeType == XmlNodeType.Whitespace))
                        xnDbProviderFactories.RemoveChild(xnPreviousSibling);

                    string szName = xe.GetAttribute(KeywordName);

                    Program.Log("Remove '" + szName + "' entry in '" + KeywordConfiguration + "/" + KeywordSystemData + "/" + KeywordDbProviderFactories + "' section");
                    
                    xnDbProviderFactories.RemoveChild(xe);
                }

                // After the removals the section may hold only whitespace nodes, such as the line
                // breaks that followed the removed entries. In that case all its children are
                // removed, and RemoveAll on an element drops its attributes as well.
                bool bClean = true;

                foreach (XmlNode xn in xnDbProviderFactories.ChildNodes)
                {
                    if (xn.NodeType != XmlNodeType.Whitespace)
                    {
                        bClean = false;
                        break;
                    }
                }
                if (bClean)
                {
                    xnDbProviderFactories.RemoveAll();
                }

                // The same save-and-rewrite pass as in RegisterToLocal.
                xdoc.Save(MachineConfigFileName + ".tmp");

                // Remove space in empty node (Ex:< add />)
                try
                {
                    using (StreamReader s = File.OpenText(MachineConfigFileName + ".tmp"))
                    using (StreamWriter d = File.CreateText(MachineConfigFileName))
                    {
                        while (!s.EndOfStream)
                        {
                            string sz = s.ReadLine();
                            sz = sz.Replace(" />", "/>");
                            d.WriteLine(sz);
                        }
                    }
                }
                finally
                {
                    File.Delete(MachineConfigFileName + ".tmp");
                }

                Program.Log("Local '" + MachineConfigFileName + "' updated for unregistered");
            }
            catch (Exception e)
            {
                Program.Log(e);
                return false;
            }

            return true;
        }

        public bool CopyDlls(List<DbProvider> listDbProviderToInstall)
        {
            try
            {
                foreach (DbProvider dbp in listDbProviderToInstall)
                {
                    // Create directory invariant
                    // 1) GAC_MSIL
                    string szGacMsilPath = Environment.ExpandEnvironmentVariables(GAC_MSIL);

                    // 2) GAC_MSIL\Invariant
                    szGacMsilPath += dbp.Invariant + "\\";
                    if (!Directory.Exists(szGacMsilPath))
                    {
                        Directory.CreateDirectory(szGacMsilPath);
                        Program.Log("Directory '" + szGacMsilPath + "' created");
                    }

                    // 3) GAC_MSIL\Invariant\v4.0_Version__PublicKeyToken
                    szGacMsilPath += "v4.0_" + dbp.Version + "__" + dbp.PublicKeyToken + "\\";
                    if (!Directory.Exists(szGacMsilPath))
                    {
                        Directory.CreateDirectory(szGacMsilPath);
                        Program.Log("Directory '" + szGacMsilPath + "' created");
                    }

                    // Copy dlls
                    // 4) GAC_MSIL\Invariant\v4.0_Version__PublicKeyToken\main.dll
                    string szMainDllPath = szGacMsilPath + dbp.File;
                    // An existing destination file is left as it is, and a missing source is only
                    // logged; neither case stops the loop or changes the result.
                    if (File.Exists(szMainDllPath))
                    {
                        Program.Log("File '" + szMainDllPath + "' already exists, no copy done");
                    }
                    else if (File.Exists(dbp.File))
                    {
                        File.Copy(dbp.File, szMainDllPath);
                        Program.Log("File '" + dbp.File + "' copied to '" + szMainDllPath + "'");
                    }
                    else
                    {
                        Program.Log("Source file '" + dbp.File + "' nos exists, no copy done");
                    }

                    // 5) GAC_MSIL\Invariant\v4.0_Version__PublicKeyToken\dependency.dll
                    foreach (string szDependency in dbp.Dependencies)
                    {
                        // Dependencies is not null here, because Main passes only providers built
                        // by DbProviderInstaller, which always sets it.
                        string szDependencyDestPath = szGacMsilPath + szDependency;
                        if (File.Exists(szDependencyDestPath))
                        {
                            Program.Log("Dependency '" + szDependencyDestPath + "' already exists, no copy done");
                        }
                        else if (File.Exists(szDependency))
                        {
                            File.Copy(szDependency, szDependencyDestPath);
                            Program.Log("Dependency '" + szDependency + "' copied to '" + szDependencyDestPath + "'");
                        }
                        else
                        {
                            Program.Log("Source dependency '" + szDependency + "' nos exists, no copy done");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Program.Log(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes each provider's whole GAC_MSIL\&lt;Invariant&gt; directory, including any
        /// version folders under it other than the one computed from Version and PublicKeyToken.
        /// </summary>
        public bool RemoveDll(List<DbProvider> listDbProviderToUninstall)
        {
            // 1) GAC_MSIL
            string szGacMsilPath = Environment.ExpandEnvironmentVariables(GAC_MSIL);

            try
            {
                foreach (DbProvider dbp in listDbProviderToUninstall)
                {
                    // 2) GAC_MSIL\Invariant
                    string szInvariantDir = szGacMsilPath + dbp.Invariant + "\\";

                    // 3) GAC_MSIL\Invariant\v4.0_Version__PublicKeyToken
                    string szVPublicKeyTokenDir = szInvariantDir + "v4.0_" + dbp.Version + "__" + dbp.PublicKeyToken + "\\";
                    // Attributes are reset to Normal first because Directory.Delete fails on
                    // read-only files; only the files directly in the computed version folder are
                    // reset.
                    if (Directory.Exists(szVPublicKeyTokenDir))
                    {
                        foreach (string szFile in Directory.GetFiles(szVPublicKeyTokenDir))
                            File.SetAttributes(szFile, FileAttributes.Normal);
                    }

                    if (Directory.Exists(szInvariantDir))
                    {
                        // A missing invariant directory is skipped without error.
                        Directory.Delete(szInvariantDir, true);
                        Program.Log("Delete recursively directory '" + szInvariantDir + "'");
                    }
                }
            }
            catch (Exception e)
            {
                Program.Log(e);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Holds the entry point and the logging helpers; every Log call appends to
    /// ProviderInstaller.log in the executable's folder.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Opens the log, appends one timestamped line and closes it on every call, then echoes the
        /// message to the console when bAddConsole is set. Any exception, including one from the
        /// console write, is swallowed, so logging never changes a step's result.
        /// </summary>
        public static void Log(string message, bool bAddConsole)
        {
            try
            {
                StreamWriter swLog = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\" + "ProviderInstaller.log", true);
                swLog.WriteLine(DateTime.Now.ToString() + " - " + message);
                swLog.Flush();
                swLog.Close();
                if (bAddConsole)
                    Console.WriteLine(message);
            }
            catch { }
        }

        /// <summary>
        /// Logs to the file only; used for progress details.
        /// </summary>
        public static void Log(string message)
        {
            Program.Log(message, false);
        }

        /// <summary>
        /// Logs only the source and the message, without stack trace or inner exceptions. Source
        /// can be null, so it falls back to an empty string.
        /// </summary>
        public static void Log(Exception e)
        {
            Program.Log((e.Source ?? string.Empty).Trim() + "; " + e.Message.Trim(), false);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // The configuration is read before the separator line is written, so errors logged
            // while loading it appear above this run's separator.
            DbProviderInstaller dbpi = new DbProviderInstaller();

            Program.Log("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");

            // Exit code 2 when the configuration could not be read, had an incomplete provider, or
            // yielded no provider.
            if (!dbpi.IsConfigurationOK)
            {
                Program.Log("Configuration file missing or corrupted", true);
                Environment.ExitCode = 2;
                return;
            }

            Dictionary<string, DbProvider> dictionaryProviderInstalled = new Dictionary<string, DbProvider>();
            MachineConfig mc = new MachineConfig();
            // The result is not checked. If the read fails, the dictionary holds only the entries
            // added before the failure, and every other configured provider is treated as not
            // installed.
            mc.GetInstalledProvidersFromOriginal(ref dictionaryProviderInstalled);

            if (args.Length > 0)
            {
                string szArgument = args[0];

                // The comparison is case-sensitive and only the first argument is read, so any
                // other value, such as "/Install", reaches the end with exit code 0 and nothing
                // done.
                if (string.Compare(szArgument, @"/install") == 0)
                {
                    Program.Log("Start install process");

                    Program.Log(string.Format("Configuration file contains {0} provider(s)", dbpi.DictionaryDbProviders.Count));

                    List<DbProvider> listDbProviderToInstall = new List<DbProvider>();

                    // Keys on both sides are lower-cased names, so a provider registered under
                    // another letter case still counts as installed.
                    foreach (var keyValuePair in dbpi.DictionaryDbProviders)
                    {
                        if (dictionaryProviderInstalled.ContainsKey(keyValuePair.Key))
                        {
                            Program.Log("Provider '" + keyValuePair.Value.Name + "' already installed");
                            keyValuePair.Value.Installed = true;
                        }
                        else
                        {
                            Program.Log("Provider '" + keyValuePair.Value.Name + "' to install");
                            listDbProviderToInstall.Add(keyValuePair.Value);
                        }
                    }

                    Program.Log("");

                    if (listDbProviderToInstall.Count > 0)
                    {
                        // The steps run in order, and each runs only if all earlier ones
                        // succeeded. Files are copied into the GAC before the entries are written,
                        // and the system machine.config is replaced only after the working copy is
                        // fully edited. A failure after the first step leaves the working copy in
                        // the current directory, and the next run overwrites it.
                        bool bOk = mc.CopyOriginalToLocal(true);

                        if (bOk)
                            bOk = mc.CopyDlls(listDbProviderToInstall);

                        if (bOk)
                            bOk = mc.RegisterToLocal(listDbProviderToInstall);

                        if (bOk)
                            bOk = mc.CopyLocalToOriginal();

                        if (bOk)
                            bOk = mc.RemoveLocal();

                        if (bOk)
                        {
                            Program.Log("Install completed", true);
                        }
                        else
                        {
                            // Exit code 3 for a failed step; the log holds any exception from the
                            // step that failed.
                            Program.Log("Install failed", true);
                            Environment.ExitCode = 3;
                            return;
                        }
                    }
                    else
                    {
                        Program.Log("Nothing to install", true);
                    }
                }
                else if (string.Compare(szArgument, @"/uninstall") == 0)
                {
                    Program.Log("Start uninstall process");

                    Program.Log(string.Format("Configuration file contains {0} provider(s)", dbpi.DictionaryDbProviders.Count));

                    List<DbProvider> listDbProviderToUninstall = new List<DbProvider>();

                    // Only configured providers are considered, so an entry in machine.config that
                    // is not in ProviderInstaller.xml is never removed.
                    foreach (var keyValuePair in dbpi.DictionaryDbProviders)
                    {
                        if (dictionaryProviderInstalled.ContainsKey(keyValuePair.Key))
                        {
                            Program.Log("Provider '" + keyValuePair.Value.Name + "' to uninstall");
                            keyValuePair.Value.Installed = true;
                            listDbProviderToUninstall.Add(keyValuePair.Value);
                        }
                        else
                        {
                            Program.Log("Provider '" + keyValuePair.Value.Name + "' not installed");
                        }
                    }

                    Program.Log("");

                    if (listDbProviderToUninstall.Count > 0)
                    {
                        // For removal, the entries leave machine.config before the assembly
                        // folders are deleted. If the deletion fails, the system file already
                        // lacks the entries and the run still exits with code 3.
                        bool bOk = mc.CopyOriginalToLocal(true);

                        if (bOk)
                            bOk = mc.UnregisterToLocal(listDbProviderToUninstall);

                        if (bOk)
                            bOk = mc.CopyLocalToOriginal();

                        if (bOk)
                            bOk = mc.RemoveDll(listDbProviderToUninstall);

                        if (bOk)
                            bOk = mc.RemoveLocal();

                        if (bOk)
                        {
                            Program.Log("Uninstall completed", true);
                        }
                        else
                        {
                            Program.Log("Uninstall failed", true);
                            Environment.ExitCode = 3;
                            return;
                        }
                    }
                    else
                    {
                        Program.Log("Nothing to uninstall", true);
                    }
                }
            }
            else
            {
                // Exit code 1 when no argument is given.
                Program.Log("No argument failed", true);
                Environment.ExitCode = 1;
                return;
            }

            // Install or uninstall failures return above with exit code 3; success, nothing to do
            // and an unknown argument end here.
            Environment.ExitCode = 0;
        }
    }
}
