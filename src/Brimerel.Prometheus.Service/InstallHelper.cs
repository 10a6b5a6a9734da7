/*
 * Runs platform command-line tools (gacwrapper, regasm, installutil, net, netsh) as hidden child
 * processes during setup. Each tool helper builds a command line, runs it through the private
 * constructor and reads the captured output. It then folds the exit code and any expected success
 * text into ReturnCode and Success, optionally printing messages and ending the program with exit
 * code 1. A second group of public entry points prepares the local service account through ADSI
 * and the local security policy, then applies access rules to registry keys under HKLM. Another
 * entry point applies file-system access rules to a folder tree or a single file and reports the
 * outcome through the process exit code.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.DirectoryServices;

using Brimerel.Prometheus.Manager.Com;
using Brimerel.Prometheus.Security;

namespace Brimerel.Prometheus.Service
{
	/// <summary>
	/// Instances exist only as results of the static helpers; each one describes a single finished
	/// process run plus the verdict the helper derived from it.
	/// </summary>
	internal class InstallHelper {
		private StringBuilder m_stdout;
		private StringBuilder m_stderr;
		private bool m_success;
		/// <summary>
		/// Sentinel ReturnCode for a process that failed to start or was killed after the timeout.
		/// It survives because the constructor returns before ExitCode is read, and every helper
		/// tests for it first.
		/// </summary>
		internal static readonly int NotStarted = -100001;
		private int m_returnCode = NotStarted;

		/// <summary>
		/// Runs the command to completion before returning, so all fields are final once
		/// construction ends. Output lines arrive on other threads through the two handlers at the
		/// bottom of the class.
		/// </summary>
		private InstallHelper(string command, string args) {
			m_stdout = new StringBuilder(8192);
			m_stderr = new StringBuilder(8192);
			Process pe = new Process();
			pe.StartInfo.FileName = command;
			pe.StartInfo.Arguments = args;
			pe.StartInfo.UseShellExecute = false;
			pe.StartInfo.CreateNoWindow = true;
			pe.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			pe.StartInfo.RedirectStandardError = true;
			pe.StartInfo.RedirectStandardOutput = true;
			// On a start failure stdout becomes null and the error text goes to stderr, leaving
			// ReturnCode at NotStarted.
			try { pe.Start(); } catch (Exception ex) { m_stdout = null; m_stderr.AppendLine(@"Process """ + command + @" " + args + @""": " + ex.Message); return; }
			// The handlers are attached before BeginOutputReadLine and BeginErrorReadLine, and
			// asynchronous reading only starts with those calls, so no line is delivered before a
			// handler exists.
			pe.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
			pe.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
			pe.BeginOutputReadLine();
			pe.BeginErrorReadLine();
			// 120000 ms is two minutes. On timeout m_stdout is cleared first so the output handler
			// stops appending, the process is killed, and ReturnCode stays at NotStarted.
			if (!pe.WaitForExit(120000)) {		// 2 minutes should be more than enough
				m_stdout = null;
				m_stderr.AppendLine(@"The process """ + command + @""" doesn't terminate as expected.");
				try { pe.Kill(); } catch { }
				pe.CancelErrorRead();
				pe.CancelOutputRead();
				pe.Close();
				return;
			}
			// The untimed second wait lets the asynchronous readers reach end of stream, so both
			// buffers are complete before ExitCode is read.
			pe.WaitForExit();
			pe.CancelErrorRead();
			pe.CancelOutputRead();
			m_returnCode = pe.ExitCode;
			pe.Close();
		}

		/// <summary>
		/// Stays false until a static helper sets it after judging the run.
		/// </summary>
		internal bool Success {
			get { return m_success; }
			private set { m_success = value; }
		}

		internal int ReturnCode {
			get { return m_returnCode; }
			private set { m_returnCode = value; }
		}

		/// <summary>
		/// Trimmed captured output, or null when the process never started or timed out. The
		/// private setter replaces the whole content and is used to substitute a fallback message.
		/// </summary>
		internal string Stdout {
			get {
				return (m_stdout != null ? m_stdout.ToString().Trim() : null);
			}
			private set {
				if (value == null) {
					m_stdout = null;
					return;
				}
				if (m_stdout == null) m_stdout = new StringBuilder(value.Length);
				m_stdout.Length = 0;
				m_stdout.Append(value);
			}
		}

		/// <summary>
		/// Trimmed captured error text; the constructor never clears this buffer, so it is null
		/// only if set to null explicitly.
		/// </summary>
		internal string Stderr {
			get {
				return (m_stderr != null ? m_stderr.ToString().Trim() : null);
			}
			private set {
				if (value == null) {
					m_stderr = null;
					return;
				}
				if (m_stderr == null) m_stderr = new StringBuilder(value.Length);
				m_stderr.Length = 0;
				m_stderr.Append(value);
			}
		}

		/// <summary>
		/// Removes every double quote so the value can be wrapped in exactly one pair of quotes on
		/// a command line; for example "C:\a b\x.dll" with quotes becomes C:\a b\x.dll, and the
		/// caller then adds its own quotes.
		/// </summary>
		private static string NoQuotes(string value) {
			return (value != null ? value.Replace("\"", "") : null);
		}

		/// <summary>
		/// Success needs both a zero exit code and the text "Assembly successfully " in stdout.
		/// </summary>
		internal static InstallHelper GacInstall(string module, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Installing " + module + @" in the GAC...");
			InstallHelper rv = new InstallHelper("gacwrapper.exe", @"/i """ + NoQuotes(module) + @"""");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) System.Environment.Exit(1);
				return rv;
			}
			// A zero exit code without the success text is turned into 1. For example, exit code 0
			// with output lacking that text yields ReturnCode 1 and Success false.
			if (rv.ReturnCode == 0 && (rv.Stdout.IndexOf(@"Assembly successfully ") == -1)) rv.ReturnCode = 1;
			if (rv.ReturnCode != 0) {
				if (verbose) {
					System.Console.WriteLine(rv.Stdout);
					if (rv.Stderr == null || rv.Stderr == "") rv.Stderr = module + @" has not been installed successfully.";
					System.Console.WriteLine(rv.Stderr);
				}
				if (killOnError) System.Environment.Exit(1);
			}
			rv.Success = (rv.ReturnCode == 0);

			return rv;
		}

		/// <summary>
		/// Same pattern as GacInstall; here stdout must contain "Uninstalled: ", otherwise the
		/// module is reported as not installed.
		/// </summary>
		internal static InstallHelper GacUninstall(string module, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Removing " + module + @" from the GAC...");
			InstallHelper rv = new InstallHelper("gacwrapper.exe", @"/u """ + NoQuotes(module) + @"""");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) System.Environment.Exit(1);
				return rv;
			}
			if (rv.ReturnCode == 0 && (rv.Stdout.IndexOf(@"Uninstalled: ") == -1)) rv.ReturnCode = 1;
			if (rv.ReturnCode != 0) {
				if (verbose) {
					if (rv.Stderr == null || rv.Stderr == "") rv.Stderr = module + @" was not installed.";
					System.Console.WriteLine(rv.Stderr);
				}
				if (killOnError) System.Environment.Exit(1);
			}
			rv.Success = (rv.ReturnCode == 0);

			return rv;
		}

		/// <summary>
		/// Registers the assembly with the regasm.exe of the running runtime using /codebase.
		/// Success requires exit code 0 plus "Types registered successfully" in stdout.
		/// </summary>
		internal static InstallHelper RegInstall(string module, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Registering " + module + @"...");
			InstallHelper rv = new InstallHelper(GetRegAsm(), @"/codebase """ + NoQuotes(module) + @"""");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) System.Environment.Exit(1);
				return rv;
			}
			if (rv.ReturnCode == 0 && (rv.Stdout.IndexOf(@"Types registered successfully") == -1)) rv.ReturnCode = 1;
			if (rv.ReturnCode != 0) {
				if (verbose) {
					System.Console.WriteLine(rv.Stdout);
					if (rv.Stderr == null || rv.Stderr == "") rv.Stderr = module + @" has not been registered successfully.";
					System.Console.WriteLine(rv.Stderr);
				}
				if (killOnError) System.Environment.Exit(1);
			}
			rv.Success = (rv.ReturnCode == 0);

			return rv;
		}

		/// <summary>
		/// Mirror of RegInstall with /u; the required stdout text is "Types un-registered
		/// successfully".
		/// </summary>
		internal static InstallHelper RegUninstall(string module, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Unregistering module " + module + @"...");
			InstallHelper rv = new InstallHelper(GetRegAsm(), @"/u """ + NoQuotes(module) + @"""");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) System.Environment.Exit(1);
				return rv;
			}
			if (rv.ReturnCode == 0 && (rv.Stdout.IndexOf(@"Types un-registered successfully") == -1)) rv.ReturnCode = 1;
			if (rv.ReturnCode != 0) {
				if (verbose) {
					if (rv.Stderr == null || rv.Stderr == "") rv.Stderr = module + @" was not registered.";
					System.Console.WriteLine(rv.Stderr);
				}
				if (killOnError) System.Environment.Exit(1);
			}
			rv.Success = (rv.ReturnCode == 0);

			return rv;
		}

		/// <summary>
		/// Runs installutil unattended with logging disabled. If that succeeds, it issues a net
		/// start for a fixed service name.
		/// </summary>
		internal static InstallHelper SvcInstall(string module, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Installing " + module + @" as a Windows service...");
			InstallHelper rv = new InstallHelper(GetInstallUtil(), @"/LogFile= /LogToConsole=false /unattended """ + NoQuotes(module) + @"""");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) System.Environment.Exit(1);
				return rv;
			}
			// Any text on stderr counts as failure even when the exit code is 0.
			if (rv.ReturnCode != 0 || rv.Stderr != "") {
				if (verbose) {
					System.Console.WriteLine(rv.Stdout);
					if (rv.Stderr == null || rv.Stderr == "") rv.Stderr = module + @" has not been installed as a Windows service.";
					System.Console.WriteLine(rv.Stderr);
				}
				if (killOnError) System.Environment.Exit(1);
				rv.Success = false;
				return rv;
			}
			// The outcome of the service start is neither checked nor reported, and it does not
			// affect Success.
			new InstallHelper("net.exe", "start \"Brimerel Exactive Series\"");
			rv.Success = true;

			return rv;
		}

		/// <summary>
		/// Identical to SvcInstall except that no service is started afterwards.
		/// </summary>
		internal static InstallHelper UtlInstall(string module, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Installing " + module + @" as a component module...");
			InstallHelper rv = new InstallHelper(GetInstallUtil(), @"/LogFile= /LogToConsole=false /unattended """ + NoQuotes(module) + @"""");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) System.Environment.Exit(1);
				return rv;
			}
			if (rv.ReturnCode != 0 || rv.Stderr != "") {
				if (verbose) {
					System.Console.WriteLine(rv.Stdout);
					if (rv.Stderr == null || rv.Stderr == "") rv.Stderr = module + @" has not been installed as a component module.";
					System.Console.WriteLine(rv.Stderr);
				}
				if (killOnError) System.Environment.Exit(1);
				rv.Success = false;
				return rv;
			}
			rv.Success = true;

			return rv;
		}

		/// <summary>
		/// Only the exit code is judged here; the fallback message is written into Stdout rather
		/// than Stderr before it is printed.
		/// </summary>
		internal static InstallHelper SvcUninstall(string module, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Deinstalling " + module + @" as a service...");
			InstallHelper rv = new InstallHelper(GetInstallUtil(), @"/u /LogFile= /LogToConsole=false /unattended """ + NoQuotes(module) + @"""");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) System.Environment.Exit(1);
				return rv;
			}
			if (rv.ReturnCode != 0) {
				if (verbose) {
					if (rv.Stdout == null || rv.Stdout == "") rv.Stdout = module + @" was not installed as a service.";
					System.Console.WriteLine(rv.Stdout);
				}
				if (killOnError) System.Environment.Exit(1);
			}
			rv.Success = (rv.ReturnCode == 0);

			return rv;
		}

		/// <summary>
		/// Same logic as SvcUninstall, differing only in the console texts.
		/// </summary>
		internal static InstallHelper UtlUninstall(string module, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Deinstalling " + module + @" as a component module...");
			InstallHelper rv = new InstallHelper(GetInstallUtil(), @"/u /LogFile= /LogToConsole=false /unattended """ + NoQuotes(module) + @"""");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) System.Environment.Exit(1);
				return rv;
			}
			if (rv.ReturnCode != 0) {
				if (verbose) {
					if (rv.Stdout == null || rv.Stdout == "") rv.Stdout = module + @" was not installed as a component module.";
					System.Console.WriteLine(rv.Stdout);
				}
				if (killOnError) System.Environment.Exit(1);
			}
			rv.Success = (rv.ReturnCode == 0);

			return rv;
		}

		/// <summary>
		/// Reads the current firewall state with netsh, then writes it back with profile = ALL. The
		/// one exception is a firewall that is enabled with exceptions disabled, which gets
		/// exceptions turned on.
		/// </summary>
		internal static InstallHelper WinFirewallPrepare(bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Checking windows firewall settings...");
			InstallHelper rv = new InstallHelper("netsh.exe", "firewall show state");
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) Environment.Exit(1);
				return rv;
			}

			// Splitting on both CR and LF with empty entries removed handles either line ending.
			string[] lines = (rv.Stdout??"").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			string operationalMode = null;
			string exceptionMode = null;
			foreach (string line in lines) {
				// Only lines with exactly one '=' are parsed; headers and lines with several '='
				// are skipped.
				string[] pair = line.Split(new char[] { '=' });
				if (pair.Length != 2) continue;
				switch (pair[0].Trim()) {
					case "Operational mode":
						operationalMode = pair[1].Trim();
						break;
					case "Exception mode":
						exceptionMode = pair[1].Trim();
						break;
				}
			}

			// Both values are required, because the follow-up command re-sends them.
			if ((exceptionMode == null) || (operationalMode == null)) {
				rv.ReturnCode = 1;
				if (verbose) System.Console.WriteLine("Cannot find out current Windows firewall settings.");
				if (killOnError) Environment.Exit(1);
				return rv;
			}

			// Only the combination of an enabled firewall with exceptions disabled is changed.
			// Every other combination is re-applied unchanged to all profiles.
			if (exceptionMode == "Disable" && operationalMode == "Enable") {
				// Windows firewall want the non-intuitive string "ENABLE" for enabling exceptions.
				// See this thread: http://www.networldmag.com/forums/windows-vista-hacks/2828-cant-enable-file-and-printer-sharing-exceptions.html#post36439
				rv = new InstallHelper("netsh.exe", "firewall set opmode mode = ENABLE exceptions = ENABLE profile = ALL");
			} else {
				// Example: Operational mode = Disable and Exception mode = Enable give: firewall
				// set opmode mode = "Disable" exceptions = "Enable" profile = ALL.
				rv = new InstallHelper("netsh.exe", "firewall set opmode mode = \"" + NoQuotes(operationalMode) + "\" exceptions = \"" + NoQuotes(exceptionMode) + "\" profile = ALL");
			}
			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) Environment.Exit(1);
				return rv;
			}
			// netsh output counts as success when it starts with "Ok" or ends with "Ok.", ignoring
			// case. Otherwise a zero exit code becomes -1, while a nonzero code is kept.
			if (!rv.Stdout.StartsWith("Ok", StringComparison.InvariantCultureIgnoreCase) && !rv.Stdout.EndsWith("Ok.", StringComparison.InvariantCultureIgnoreCase)) {
				rv.ReturnCode = rv.ReturnCode == 0 ? -1 : rv.ReturnCode;
			}
			if (rv.ReturnCode != 0) {
				if (verbose) {
					if (rv.Stdout == null || rv.Stdout == "") rv.Stdout = "Windows firewall settings have not been adapted correctly.";
					System.Console.WriteLine(rv.Stdout);
				}
				if (killOnError) Environment.Exit(1);
			}
			rv.Success = (rv.ReturnCode == 0);

			return rv;
		}

		/// <summary>
		/// Adds the program to the firewall's allowed programs with scope ALL. The first netsh run
		/// decides the result, and a second run with an added profile clause follows with its
		/// result ignored.
		/// </summary>
		internal static InstallHelper WinFirewallInstall(string module, string comment, bool verbose, bool killOnError) {
			if (verbose) System.Console.WriteLine(@"Granting access to local subnets to " + module + @" (" + comment + ")");

			StringBuilder sb = new StringBuilder(256);
			// These AppendFormat calls carry no placeholders; only the program and name pieces
			// substitute {0}.
			sb.AppendFormat("firewall ");
			sb.AppendFormat("set allowedprogram ");
			sb.AppendFormat("program = \"{0}\" ", NoQuotes(module));
			sb.AppendFormat("name = \"{0}\" ", NoQuotes(comment));
			sb.AppendFormat("scope = ALL ");

			InstallHelper rv = new InstallHelper("netsh.exe", sb.ToString());

			if (rv.ReturnCode == InstallHelper.NotStarted) {
				if (verbose) System.Console.WriteLine(rv.Stderr);
				if (killOnError) Environment.Exit(1);
				return rv;
			}

			// Same Ok-text rule as in WinFirewallPrepare.
			if (!rv.Stdout.StartsWith("Ok", StringComparison.InvariantCultureIgnoreCase) && !rv.Stdout.EndsWith("Ok.", StringComparison.InvariantCultureIgnoreCase)) {
				rv.ReturnCode = rv.ReturnCode == 0 ? -1 : rv.ReturnCode;
			}
			if (rv.ReturnCode != 0) {
				if (verbose) {
					if (rv.Stdout == null || rv.Stdout == "") rv.Stdout = "Could not adapt Windows firewall successfully.";
					System.Console.WriteLine(rv.Stdout);
				}
				if (killOnError) Environment.Exit(1);
			}
			rv.Success = (rv.ReturnCode == 0);

			// this is merely to be on the safe side, profile = ALL seems to be necessary on
			// certain machines for the grant to be effective
			sb.AppendFormat("profile = ALL ");
			// The builder still holds the first command, so this run differs only by the trailing
			// profile = ALL.
			new InstallHelper("netsh.exe", sb.ToString());

			return rv;
		}

		/// <summary>
		/// Built from windir and the running runtime's major.minor.build. For example, version
		/// 2.0.50727 gives %windir%\Microsoft.NET\Framework\v2.0.50727\regasm.exe.
		/// </summary>
		private static string GetRegAsm() {
			return Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework\v" + Environment.Version.Major + "." + Environment.Version.Minor + "." + Environment.Version.Build + @"\regasm.exe";
		}

		/// <summary>
		/// Same path rule as GetRegAsm, for installutil.exe.
		/// </summary>
		private static string GetInstallUtil() {
			return Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\Framework\v" + Environment.Version.Major + "." + Environment.Version.Minor + "." + Environment.Version.Build + @"\installutil.exe";
		}

		/// <summary>
		/// Scans only the direct children of the tree, skipping anything whose schema class is not
		/// user. It matches the name case-insensitively against the entry name or its
		/// samaccountname property and returns the first hit, or null.
		/// </summary>
		private static DirectoryEntry GetUser(DirectoryEntry tree, string name) {
			foreach (DirectoryEntry de in tree.Children) {
				string schemaClass = de.SchemaClassName.ToLowerInvariant();
				if (schemaClass != "user") continue;
				if (name.Equals(de.Name, StringComparison.InvariantCultureIgnoreCase)) return de;
				PropertyValueCollection pvcSam = de.Properties["samaccountname"];
				if ((pvcSam.Value != null) && (pvcSam.Value.ToString().Equals(name, StringComparison.InvariantCultureIgnoreCase))) return de;
			}
			return null;
		}

		/// <returns>
		/// true: account has been created
		/// false: failure, final
		/// null: existing account has been processed
		/// </returns>
		private static bool? CheckSecurityAccount(DirectoryEntry computer, string name, string password) {
			// Stays null while an existing account is handled; becomes true once a new account
			// entry is added.
			bool? returnValue = null;

			DirectoryEntry deUser = null;
			DirectoryEntry deGroup = null;

			deUser = GetUser(computer, name);
			// Finds the group by the well-known SID S-1-5-32-544 (BUILTIN\Administrators) instead
			// of by name, so a localized group name still matches.
			foreach (DirectoryEntry de in computer.Children) {
				string schemaClass = de.SchemaClassName.ToLowerInvariant();
				if (schemaClass != "group") continue;
				if ((de.Properties == null) || (!de.Properties.Contains("objectSid"))) continue;
				if (new SecurityIdentifier((byte[])de.Properties["objectSid"][0], 0).Value == "S-1-5-32-544") {
					deGroup = de;
					break;
				}
			}
			// With no administrators group, an existing account is reported and treated as success
			// without changes, while a missing account cannot be created.
			if (deGroup == null) {
				if (deUser != null) {
					System.Console.WriteLine(@"Cannot verify account """ + name + @""": administrators' group not found");
					return true;
				} else {
					System.Console.WriteLine(@"Cannot create account """ + name + @""": administrators' group not found");
					return false;
				}
			}
			// cause holds the first exception message, and each following step runs only while it
			// is null, so processing stops at the first failure. operations collects the names of
			// finished steps, and operation names the step in progress for the error text.
			string cause = null;
			string operations = "";
			string operation = "";
			bool wasCreated = false;

			if (deUser == null) {
				// The new entry is persisted only by the CommitChanges call in the properties
				// step.
				deUser = computer.Children.Add(name, "user");
				wasCreated = true;
				returnValue = true;
			}
			// The hard-coded account name, and any newly created account, get the full setup.
			// Other existing accounts only receive the service-logon right.
			bool exactiveUser = name.Equals("ExactiveUser", StringComparison.InvariantCultureIgnoreCase);
			if (exactiveUser || wasCreated) {
				if (cause == null) {
					operation = @"properties"; try {
						// The flag bits add up as 0x10000 + 0x200 + 0x40 + 0x20 + 0x1 = 0x10261.
						int flags = 0x10261;	// ADS_UF_SCRIPT | ADS_UF_PASSWD_NOTREQD | ADS_UF_PASSWD_CANT_CHANGE | ADS_UF_NORMAL_ACCOUNT | ADS_UF_DONT_EXPIRE_PASSWD
						deUser.Properties["UserFlags"].Add(flags);
						deUser.Properties["Description"].Add("Exactive instrument service account");
						deUser.Invoke("SetPassword", new object[] { password });
						deUser.CommitChanges();
						operations += operation + ", ";
					} catch (Exception e) { cause = e.Message; }
				}
				if (cause == null) {
					operation = @"double-check"; try {
						deUser.RefreshCache();	// double-check success, it looks like (sometimes) CommitChanges doesn't throw, even if something is wrong
						operations += operation + ", ";
					} catch (Exception e) { cause = e.Message; }
				}
				if (cause == null) {
					operation = @"privileges"; try {
						// Grants logon as a service and denies the interactive, network, batch and
						// remote interactive logon types for the account's SID.
						AccountRight.SetPrivileges((byte[])deUser.Properties["objectSid"][0], new string[] {
						AccountRight.SE_SERVICE_LOGON_RIGHT,
						AccountRight.SE_DENY_INTERACTIVE_LOGON_RIGHT,
						AccountRight.SE_DENY_NETWORK_LOGON_RIGHT,
						AccountRight.SE_DENY_BATCH_LOGON_RIGHT,
						AccountRight.SE_DENY_REMOTE_INTERACTIVE_LOGON_RIGHT
					});
						operations += operation + ", ";
					} catch (Exception e) { cause = e.Message; }
				}
			} else if (cause == null) {
				// Existing accounts other than the hard-coded one only get logon as a service
				// added.
				operation = @"privilege " + AccountRight.SE_SERVICE_LOGON_RIGHT; try {
					AccountRight.SetPrivileges((byte[])deUser.Properties["objectSid"][0], new string[] {
						AccountRight.SE_SERVICE_LOGON_RIGHT
					});
					operations += operation + ", ";
				} catch (Exception e) { cause = e.Message; }
			}
			// Runs for every account: enumerates the group's members through ADSI, compares them
			// by Name, and adds the account by its ADsPath only if it is absent.
			if (cause == null) {
				operation = @"group membership"; try {
					object members = deGroup.Invoke("Members", null);
					bool isMember = false;
					foreach (object member in (System.Collections.IEnumerable)members) {
						DirectoryEntry user = new DirectoryEntry(member);
						if (user.Name == deUser.Name) {
							isMember = true;
							break;
						}
					}
					if (!isMember) {
						deGroup.Invoke("Add", new object[] { deUser.Path });
					}
					operations += operation + ", ";
				} catch (Exception e) { cause = e.Message; }
			}
			// Drops the trailing separator, for example "properties, double-check, " becomes
			// "properties, double-check". An empty list becomes null so nothing is printed.
			if (operations.EndsWith(", ")) operations = operations.Remove(operations.Length - 2);
			if (operations == "") operations = null;
			// A failure on an existing account returns null, which the caller treats as non-fatal.
			// A failure on a new account removes that account and returns false.
			if (cause != null) {
				if (returnValue == null) {
					System.Console.WriteLine(@"Cannot set " + operation + @" for account """ + name + @""": " + cause);
					if (operations != null) System.Console.WriteLine(@"Operations performed so far: " + operations);
					return returnValue;
				} else {
					System.Console.WriteLine(@"Cannot set " + operation + @" for new account """ + name + @""": " + cause);
					if (operations != null) System.Console.WriteLine(@"Operations performed so far: " + operations);
					if (exactiveUser || wasCreated) {
						try { computer.Children.Remove(deUser); } catch { }
						System.Console.WriteLine(@"Account removed");
					}
					return false;
				}
			}
			// An existing account counts as only partially validated when it received just the
			// logon right and the group check.
			if (returnValue == null) {
				string partial = "partially ";
				if (exactiveUser || wasCreated) partial = "";
				System.Console.WriteLine(@"Account """ + name + @""": " + partial + @"validated");
			} else {
				System.Console.WriteLine(@"Account """ + name + @""": successfully created");
			}
			if (operations != null) System.Console.WriteLine(@"Operations performed: " + operations);

			return returnValue;
		}

		/// <summary>
		/// Applies access rules to three kinds of key. The base path is created, gets a new owner
		/// and is processed recursively. The devices key is only opened and handled alone. Each
		/// devices subkey whose name starts with the server display name gets a new owner and is
		/// processed recursively. sb receives a quoted, comma-separated list of the handled paths,
		/// and current names the path in progress so the caller can report where an exception
		/// occurred.
		/// </summary>
		private static void SetRegistryPermissions(StringBuilder sb, out string current) {
			sb.Append(@"""");
			current = Constants.PrometheusBasePath;
			ProcessRegistryPermission(current, true, true, true);
			sb.Append(current);
			sb.Append(@""", """);
			current = Constants.XCaliburDevices;
			ProcessRegistryPermission(current, true, false, false);
			sb.Append(current);
			sb.Append(@"""");
			using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Constants.XCaliburDevices, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
				string[] names = rk.GetSubKeyNames();
				string busPrefix = Constants.ServerDisplayName();
				foreach (string name in names) {
					// The prefix comparison ignores case, so subkeys differing only in letter case
					// are included.
					if (!name.StartsWith(busPrefix, StringComparison.InvariantCultureIgnoreCase)) continue;
					current = Path.Combine(Constants.XCaliburDevices, name);
					ProcessRegistryPermission(current, true, true, true);
					sb.Append(@", """);
					sb.Append(current);
					sb.Append(@"""");
				}
			}
			current = null;
		}

		/// <summary>
		/// Reads the key's access, owner and group sections, adds the standard rights, optionally
		/// sets the owner and writes the result back. When recursive, it collects the subkey names,
		/// closes the key, and only then recurses, so at most one handle of this level is open
		/// during the descent.
		/// </summary>
		private static void ProcessRegistryPermission(string basePath, bool createBasePath, bool changeOwner, bool recursive) {
			RegistryKey rk = null;
			// Remains empty when recursive is false, so the loop at the end does nothing.
			string[] names = new string[] {
			};
			try {
				if (createBasePath) {
					if (changeOwner) {
						// Because of inheritance we are obliged to ask for full and granted acces ! But don't forget to leave only Read access to the user account; this is taken
						// into account inside "GenericSafeRawSD.GrantStandardRights()"
						rk = Registry.LocalMachine.CreateSubKey(basePath, RegistryKeyPermissionCheck.ReadWriteSubTree);		// we must take in account the owner is changed too ... so cannot use static PrometheusRegistrySecurity.Default here
					} else {
						// Without an owner change, the key is created directly with the default
						// registry security.
						rk = Registry.LocalMachine.CreateSubKey(basePath, RegistryKeyPermissionCheck.ReadWriteSubTree, PrometheusRegistrySecurity.Default);
					}
				} else {
					rk = Registry.LocalMachine.OpenSubKey(basePath, RegistryKeyPermissionCheck.ReadWriteSubTree);
				}
				// Reading Owner and Group as well as Access lets SetAccessControl write an owner
				// change back together with the new rules.
				RegistrySecurity rs = rk.GetAccessControl(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group);
				PrometheusRegistrySecurity.GrantStandardRights(ref rs);
				if (changeOwner) PrometheusRegistrySecurity.SetOwner(rs);
				rk.SetAccessControl(rs);
				if (recursive) names = rk.GetSubKeyNames();
			} finally {
				if (rk != null) try { rk.Close(); } catch { }
			}
			foreach (string name in names) {
				// Subkeys are always opened, never created, and always processed recursively,
				// whatever the caller asked for this level.
				ProcessRegistryPermission(Path.Combine(basePath, name), false, changeOwner, true);
			}
		}

		/// <summary>
		/// Checks or creates the service account, then applies the registry rules, and always ends
		/// the program. The exit code is 1 only when account processing returns false or the
		/// registry step throws; null and true both count as success.
		/// </summary>
		public static void CheckSecurityAccount() {
			bool? accountProcessingSucceeded = false;

			string userName = AccountName.ExactiveSam;
			string serviceAccountFormatted = AccountName.Exactive;
			try {
				string machineName = Environment.MachineName;
				ServiceAccount sa = AccountName.GetAccountType(serviceAccountFormatted);
				if (sa == ServiceAccount.User) {
					// Ordinal, case-sensitive comparison against the single accepted account name;
					// any other user account is refused.
					if (!AccountName.ExactiveSam.Equals("ExactiveUser")) {
						Console.WriteLine(@"Only the account name ExactiveUser and the service account names are accepted as ExactiveService's starting account.");
						accountProcessingSucceeded = false;
					} else {
						// Binds to the local machine through the WinNT ADSI provider, and the
						// entry is disposed after the account check.
						using (DirectoryEntry localComputer = new DirectoryEntry(string.Format("WinNT://{0},computer", Environment.MachineName))) {		// This is done even if we don't need (yet) the ADSI handle (as we need it for both: checking and creating the account).
							accountProcessingSucceeded = CheckSecurityAccount(localComputer, AccountName.ExactiveSam, AccountName.ExactivePassword);
						}
					}
				} else {
					Console.WriteLine("The service account \"" + sa + @""" does not need extra care for being used as ExactiveService's starting account.");
					accountProcessingSucceeded = true;
				}
			} catch (Exception e) {
				Console.WriteLine(@"Error creating/checking user account """ + userName + @""": " + e.Message);
				// An exception while checking the account is printed but still counted as success,
				// so the registry rules are applied anyway.
				accountProcessingSucceeded = true;
			}

			if (accountProcessingSucceeded ?? true) {
				StringBuilder sb = new StringBuilder();
				string current = null;
				try {
					SetRegistryPermissions(sb, out current);
					Console.WriteLine(@"Applied rule set to registry paths im HKLM: " + sb.ToString());
				} catch (Exception e) {
					// The partial list is printed only if more than the opening quote had been
					// appended.
					if (sb.Length > 2) Console.WriteLine(@"Applied rule set to registry paths im HKLM: " + sb.ToString());
					// "???" stands in for the path when no current path was recorded.
					Console.WriteLine(@"Error applying rule set to registry path ""HKLM\" + (current ?? "???") + @""": " + e.Message);
					accountProcessingSucceeded = false;
				}
			}

			Environment.Exit((accountProcessingSucceeded ?? true) ? 0 : 1);
		}

		/// <summary>
		/// Applies folder security to each directory and file security to each file. Directories
		/// are descended before the files of the same level are handled. Errors are appended to sb
		/// rather than thrown, so one inaccessible entry does not stop the walk. With recursive
		/// false, only the directory itself is changed and its files are left as they are.
		/// </summary>
		private static void ReplacePathSecurity(DirectoryInfo dir, bool recursive, StringBuilder sb) {
			try {
				dir.SetAccessControl(DefaultFile.FolderSecurity);
			} catch (Exception e) {
				sb.AppendLine(@"Setting access control of " + dir.FullName + @": " + e.Message);
			}
			if (!recursive) return;
			try {
				foreach (DirectoryInfo di in dir.GetDirectories()) {
					ReplacePathSecurity(di, recursive, sb);
				}
			} catch (Exception e) {
				sb.AppendLine(@"Enumerating sub-directories of " + dir.FullName + @": " + e.Message);
			}
			try {
				foreach (FileInfo fi in dir.GetFiles()) {
					try {
						fi.SetAccessControl(DefaultFile.SafeSecurity);
					} catch (Exception e) {
						sb.AppendLine(@"Setting access control of " + fi.FullName + @": " + e.Message);
					}
				}
			} catch (Exception e) {
				sb.AppendLine(@"Enumerating files of " + dir.FullName + @": " + e.Message);
			}
		}

		/// <summary>
		/// Expects "class,path". Splitting into at most two parts keeps commas in the path, so
		/// "log,C:\x,y" gives the class log and the path C:\x,y.
		/// </summary>
		public static void SetSecurity(string securityRequest) {
			string[] request = securityRequest.Split(new char[] { ',' }, 2);
			if (request.Length != 2) {
				Console.WriteLine(@"Invalid security request");
				Environment.Exit(1);
				return;
			}
			FileAttributes fa;
			try {
				// GetAttributes both confirms the path exists and tells a directory from a file.
				fa = File.GetAttributes(request[1]);
			} catch (Exception e) {
				Console.WriteLine(request[1] + @": " + e.Message);
				Environment.Exit(1);
				return;
			}
			bool recursive = false;
			switch (request[0]) {
				// bin and instrument walk the whole tree, while log changes only the named
				// directory.
				case "bin":
				case "instrument":
					recursive = true;
					break;
				case "log":
					break;
				default:
					Console.WriteLine(@"Invalid security class");
					Environment.Exit(1);
					return;
			}

			if ((fa & FileAttributes.Directory) != 0 /* is a directory */) {
				StringBuilder sb = new StringBuilder();
				try {
					ReplacePathSecurity(new DirectoryInfo(request[1]), recursive, sb);
				} catch (Exception e) {
					sb.AppendLine(@"Cannot access " + request[1] + @": " + e.Message);
				}
				Console.WriteLine(sb.ToString());
				// Any collected text means at least one entry failed, so the exit code is 1.
				Environment.Exit((sb.Length > 0) ? 1 : 0);
				return;
			}
			try {
				// A single file gets the file security. On success the method returns without
				// calling Environment.Exit.
				File.SetAccessControl(request[1], DefaultFile.SafeSecurity);
			} catch (Exception e) {
				Console.WriteLine(@"Setting access control of " + request[1] + @": " + e.Message);
				Environment.Exit(1);
			}
		}

		private void process_OutputDataReceived(object sender, DataReceivedEventArgs e) {
			// Reading the field once into a local means the null test and the Append use the same
			// reference, even if the constructor clears the field on another thread.
			StringBuilder stdout = m_stdout;	// set to null when the process times out
			if (e == null || e.Data == null || stdout == null) return;
			// Each line gets "\n" appended; the getter's Trim removes the final one.
			stdout.Append(e.Data + "\n");
		}

		private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e) {
			// No local copy is taken here, because the constructor never clears m_stderr.
			if (e == null || e.Data == null) return;
			m_stderr.Append(e.Data + "\n");
		}

	}
}
