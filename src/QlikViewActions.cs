/*
 * Converts QlikView documents between binary .qvw files and folder-based sources by driving a
 * QlikView process through late-bound COM calls. PrepareDocuments opens each matched .qvw, strips
 * its data and saves it, and expects that save to fill a sibling -prj folder. It then writes each
 * document variable to its own XML file under a _variables folder, can write a data-less .qv_ copy
 * into a -Reduce folder, and finally puts the original file back. BuildDocuments runs the reverse
 * path: it opens an empty placeholder beside each -prj folder, loads the variables back from XML,
 * can reload from the -Reduce copy and set a thumbnail, then renames the result to the .qvw name.
 * Both methods take one QlikView instance from GetQlik before their loop, may swap it for a fresh
 * one when opening fails, and call Quit on it in a finally block.
 */
using QopsModule.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using YamlDotNet.Serialization;

namespace QopsModule
{
	/// <summary>
	/// QlikView implementation of QopsActions; BuildDocuments and PrepareDocuments return null
	/// instead of their result list when any matched entry fails to complete.
	/// </summary>
	class QlikViewActions : QopsActions
	{
		public QlikViewActions(QopsCmdlet cmdlet, QopsConfig config, Logger logger) : base(config)
		{
			Cmdlet = cmdlet;
			Config = config;
			Logger = logger;

		}

		/// <summary>
		/// Walks the tree depth first, so files of subfolders are added before the files of the
		/// folder itself. For example, root\a\x.qvw is listed before root\y.qvw. The same list
		/// instance is passed down through every recursive call and returned.
		/// </summary>
		public static List<string> GetAllAccessibleFiles(string rootPath, string searchPattern, List<string> alreadyFound = null)
		{
			// A null list starts a new collection; a list passed in by the caller is appended to
			// and returned.
			if (alreadyFound == null)
				alreadyFound = new List<string>();

			DirectoryInfo rootParser = new DirectoryInfo(rootPath);
			var dirs = rootParser.EnumerateDirectories();
			foreach (var dir in dirs)
			{
				// Hidden folders are skipped together with everything below them, but the root
				// passed in is searched even if it is hidden.
				if ((dir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
					alreadyFound = GetAllAccessibleFiles(dir.FullName, searchPattern, alreadyFound);
			}
			var files = Directory.GetFiles(rootPath, searchPattern);
			foreach (var file in files)
				alreadyFound.Add(file);

			return alreadyFound;
		}

		/// <summary>
		/// Rebuilds a .qvw next to every matched -prj folder. It returns an empty list when no
		/// folder matches. It returns null when a document cannot be opened or when any folder
		/// fails to complete. Otherwise it returns one "Done" result per folder.
		/// </summary>
		public override IEnumerable<QopsActionResult> BuildDocuments(
			bool allSheets,
			bool allPublishedSheets,
			bool includeBookmarks,
			bool allBookmarks,
			string RootDir,
			bool useLocalExtensions,
			string[] ReduceList,
			bool reload,
			bool useBuildDiffs,
			string[] Filter,
			bool skipCustomProperties,
			Dictionary<string, string> placeholders,
			bool inplace,
			bool publish = false,
			bool removeArtefacts = false,
			string sortFilters = null,
			string ownerToSet = null)
		{
			Logger.LogInformation($"Working as: {Environment.UserDomainName}\\{Environment.UserName}");
			int JobsCompleted = 0;

			// Select is deferred, so FromString runs again each time a folder is tested against
			// the filters.
			var filters = Filter.Select(x => QlikViewPrepareFilter.FromString(x));

			// A filter names documents, so it is matched against the document a folder builds:
			// Sales-prj builds Sales.qvw.
			var Dirs = GetAllAccessibleDirectories(RootDir, "-prj", null)
				.Where(x => filters.Any(f => new WildcardPattern(f.Name, WildcardOptions.IgnoreCase).IsMatch(Path.GetFileName(x)[..^4] + ".qvw"))).ToArray();
			Logger.LogInformation("Found prj`s: ");
			for (int i = 0; i < Dirs.Length; i++)
			{
				Logger.LogInformation($"{Dirs[i]}");
			}
			Logger.LogInformation("");
			var result = new List<QopsActionResult>();
			// When no folder matches, the method returns before any QlikView process is started.
			if (Dirs.Length == 0)
			{
				return result;
			}

			// This single instance serves every folder. It is replaced only when OpenDocEx throws,
			// and it is quit in the finally block below.
			dynamic qlik = GetQlik();

			try
			{
				try
				{
					Logger.LogInformation("Disabling dialogs...");
					// A failure here is only logged; the build goes on with dialogs possibly
					// enabled.
					qlik.DisableDialogs(true);
				}
				catch (Exception e)
				{
					Logger.LogInformation("Didn't manage to disable dialog...");
					Logger.LogException(e);
				}


				for (int i = 0; i < Dirs.Length; i++)
				{
					// One result is added per folder, including folders whose path is rejected or
					// whose build fails.
					var outp = new QlikSenseBaseOutput
					{
						Name = Dirs[i]
					};

					var startTime = DateTime.Now;
					var path = Dirs[i];
					// Removes the PowerShell provider prefix so that the File and Directory APIs
					// receive a plain file system path.
					if (path.StartsWith("Microsoft.PowerShell.Core\\FileSystem::"))
					{
						path = path.Replace("Microsoft.PowerShell.Core\\FileSystem::", "");
					}
					// Accepts only paths whose last "-prj" starts within the final five
					// characters. For D:\apps\Sales-prj (length 17), the index is 13, which is
					// greater than 11; a trailing backslash also passes.
					if (Directory.Exists(path) && path.LastIndexOf("-prj") > path.Length - 6)
					{
						var fileName = path.Substring(0, path.LastIndexOf("-prj")) + ".qvw";
						// Forward slashes are normalized so that the LastIndexOf('\\') calls below
						// find the folder part.
						fileName = fileName.Replace('/', '\\');
						Logger.LogInformation(fileName);
						// The placeholder gets a prefix: D:\apps\Sales.qvw becomes
						// D:\apps\__temp__Sales.qvw.
						var tempFilePath = fileName.Substring(0, fileName.LastIndexOf('\\') + 1) + "__temp__" + fileName.Substring(fileName.LastIndexOf('\\') + 1);
						if (File.Exists(tempFilePath)) File.Delete(tempFilePath);
						// The target is removed up front, so a build that stops part way leaves no
						// earlier .qvw under the final name.
						if (File.Exists(fileName)) File.Delete(fileName);
						// Creates a zero-byte file for QlikView to open; Close releases the handle
						// so QlikView can open the file.
						File.Create(tempFilePath).Close();
						Thread.Sleep(1000);
						Logger.LogInformation("Opening file: " + tempFilePath);
						dynamic doc;
						try
						{
							// If opening throws, the old COM object is released, a fresh instance
							// is obtained and the open is retried once. A second exception leaves
							// the method after the finally block quits the new instance.
							doc = qlik.OpenDocEx(tempFilePath, 0, false);
						}
						catch (Exception e)
						{
							Logger.LogException(e);
							System.Runtime.InteropServices.Marshal.ReleaseComObject(qlik);
							qlik = GetQlik();
							doc = qlik.OpenDocEx(tempFilePath, 0, false);
						}
						// A null document ends the whole run with null, abandoning the remaining
						// folders; the placeholder file stays on disk.
						if (doc == null)
						{
							Logger.LogError("Cannot open file. Please, check your license.");
							return null;
						}
						Logger.LogInformation("File opened");
						// The document goes through two open-and-save rounds, first under the
						// placeholder name and then under the final name. Both rounds save to the
						// placeholder path, so after the delete below only the placeholder holds
						// the build.
						doc.SaveAs(tempFilePath);
						doc.CloseDoc();
						Logger.LogInformation("File saved");
						File.Move(tempFilePath, fileName);
						Logger.LogInformation($"Opening file: {fileName}");
						doc = qlik.OpenDocEx(fileName, 0, false);
						if (doc == null)
						{
							Logger.LogError("Cannot open file. Please, check your license.");
							return null;
						}
						doc.SaveAs(tempFilePath);
						doc.CloseDoc();
						Logger.LogInformation("File saved");
						File.Delete(fileName);
						Logger.LogInformation($"Deleted file: {fileName}");
						Logger.LogInformation("Preparing to work with variables");
						// JobsCompleted counts only the folders that reach this point; the final
						// return compares it with the number of matched folders.
						if (File.Exists(tempFilePath))
						{
							JobsCompleted++;
							// Document names are compared relative to RootDir. With RootDir
							// D:\apps, the name becomes "__temp__Sales.qvw"; the prefix is
							// stripped only when RootDir matches it exactly.
							var localTempFile = tempFilePath.Replace(RootDir + "\\", "");
							// Closes every active document that is not the placeholder. The loop
							// stops when the placeholder is active or when no document remains,
							// and in the latter case the placeholder is reopened.
							while ((doc = qlik.ActiveDocument()) != null)
							{
								if (doc.Name.Equals(localTempFile))
								{
									break;
								}
								doc.CloseDoc();
							}
							if (doc == null)
							{
								Logger.LogInformation($"Opening file: {tempFilePath}");
								doc = qlik.OpenDocEx(tempFilePath, 0, false);
							}
							doc.Activate();
							// D:\apps\__temp__Sales.qvw maps to D:\apps\Sales_variables. The
							// folder is created when missing, so an empty folder simply loads no
							// variables.
							var variablesFolder = tempFilePath.Replace("__temp__", "").Replace(".qvw", "_variables");
							if (!Directory.Exists(variablesFolder)) Directory.CreateDirectory(variablesFolder);
							var docFileName = tempFilePath.Substring(tempFilePath.LastIndexOf("\\"));
							var files = Directory.GetFiles(variablesFolder, "*");
							Logger.LogInformation($"Current folder is: {variablesFolder} and document is {docFileName}");
							int k = 1;
							var variableFiles = new Dictionary<string, string>();
							Logger.LogInformation($"Searching Variable files in {variablesFolder}");
							// count includes every file in the folder, not only XML files, and it
							// is also the denominator of the "Loaded variable" progress lines.
							var count = files.Length;
							foreach (var file in files)
							{
								// Case-sensitive test: any path that contains ".xml" after its
								// first character is treated as a variable file.
								if (file.IndexOf(".xml") > 0)
								{
									variableFiles.Add(file, "");
									Logger.LogInformation($"[{k}/{count}] {file.Replace($@"{variablesFolder}\", "")}");
									k++;

								}
							}
							// Files are read in GetFiles order. When a name appears in more than
							// one file, or more than once in a file, the first content read wins.
							var vars = new Dictionary<string, string>();
							foreach (var file in variableFiles.Keys)
							{
								XmlDocument xDoc = new XmlDocument();
								xDoc.Load(file);
								// Only direct Variable children of the root element are read, and
								// each one is expected to have Name and Content children.
								XmlNodeList xNodelst = xDoc.DocumentElement.SelectNodes("Variable");
								foreach (XmlNode xNode in xNodelst)
								{
									string name = xNode.SelectNodes("Name")[0].InnerText;
									string content = xNode.SelectNodes("Content")[0].InnerText;
									if (!vars.ContainsKey(name))
									{
										vars.Add(name, content);
									}
								}
							}
							Logger.LogInformation(" ");
							Logger.LogInformation(" ");
							Logger.LogInformation("Loading variables to application");
							k = 1;
							foreach (var variableName in vars.Keys)
							{
								// Each variable is created and then given its content from XML;
								// the document is saved back over the placeholder afterwards.
								doc.CreateVariable(variableName);
								doc.Variables(variableName).SetContent(vars[variableName], true);
								Logger.LogInformation($"[{k}/{count}] Loaded variable {variableName}");
								k++;
							}
							doc.SaveAs(tempFilePath);
							doc.CloseDoc();
							Logger.LogInformation(" ");
							Logger.LogInformation("Loading variables ended");

							// D:\apps\Sales.qvw maps to D:\apps\Sales-Reduce. The reduced build
							// runs only when that folder exists and the final file name matches a
							// ReduceList pattern.
							var reduceFileFolder = fileName.Substring(0, fileName.LastIndexOf(".qvw")) + "-Reduce";
							if (Directory.Exists(reduceFileFolder) && IsDashboard(fileName, ReduceList))
							{
								Logger.LogInformation("Started building reduced file");
								var shortname = fileName.Substring(fileName.LastIndexOf('\\') + 1);
								// Points at the .qv_ copy that PrepareDocuments writes, for
								// example D:\apps\Sales-Reduce\Sales.qv_.
								var reduceFile = reduceFileFolder + '\\' + shortname.Replace(".qvw", ".qv_");
								var reduceDocument = qlik.OpenDocEx(tempFilePath, 0, false);
								Logger.LogInformation("Opened document");
								// vModelFilePath is created when missing and set to the reduce
								// file, so its "previous" value is then the reduce file itself.
								var modelPathVariable = reduceDocument.Variables(vModelFilePath);
								if (modelPathVariable == null)
								{
									Logger.LogInformation("Create vModelFilePath variable");
									var variable = reduceDocument.CreateVariable(vModelFilePath);
									// A failed creation is only logged; the following Variables
									// lookup and SetContent go ahead regardless.
									if (!variable)
									{
										Logger.LogInformation("Failed creating variable");
									}
									modelPathVariable = reduceDocument.Variables(vModelFilePath);
									modelPathVariable.SetContent(reduceFile, true);
								}
								Logger.LogInformation("Getting vModelFilePath content");
								// The old value is kept so it can be restored after the reload;
								// the saved document keeps it while holding data loaded through
								// the reduce file path.
								var previousModelPath = modelPathVariable.GetRawContent();
								Logger.LogInformation("Current value of vModelFilePath: " + previousModelPath);

								Logger.LogInformation("Setting vModelFilePath content");
								modelPathVariable.SetContent(reduceFile, true);
								Logger.LogInformation("Current value of vModelFilePath: " + modelPathVariable.GetRawContent());

								Logger.LogInformation("Reloading...");

								reduceDocument.DoReload();
								Logger.LogInformation("Reloaded...");

								// The variable is fetched again after DoReload before its earlier
								// value is written back.
								modelPathVariable = reduceDocument.GetVariable(vModelFilePath);
								modelPathVariable.SetContent(previousModelPath, true);
								Logger.LogInformation("Current value of vModelFilePath: " + modelPathVariable.GetRawContent());

								Logger.LogInformation("Saving...");

								reduceDocument.SaveAs(tempFilePath);
								reduceDocument.CloseDoc();

								Logger.LogInformation("Finished building reduced file");
							}
							string newTempFile = "";

							if (IsDashboard(tempFilePath, ReduceList))
							{
								Logger.LogInformation($"Opening document: {tempFilePath}");
								var document = qlik.OpenDocEx(tempFilePath, 0, false);
								document.Activate();
								// The thumbnail is looked up in an _IMG folder beside the
								// document's folder. For D:\apps\proj\__temp__Sales.qvw, this
								// gives D:\apps\_IMG\Thumbnail.png.
								var thumbnailFile = tempFilePath.Substring(0, tempFilePath.Substring(0, tempFilePath.LastIndexOf('\\') - 1).LastIndexOf('\\') + 1) + "_IMG\\Thumbnail.png";
								Logger.LogInformation($"Checking file {thumbnailFile}");

								if (File.Exists(thumbnailFile))
								{
									Logger.LogInformation("Thumbnail.png exists under the path " + thumbnailFile);
									// The thumbnail type is applied as 0 first. It is then applied
									// as 2 with ImagePath pointing at a copy in the temporary
									// folder, and each change goes through SetProperties.
									var properties = document.GetProperties();
									var thumbnailSettings = properties.ThumbnailSettings;
									thumbnailSettings.Type = 0;
									document.SetProperties(properties);

									var tempFolder = GetEnvironmentTemp();
									if (!Directory.Exists(tempFolder))
										Directory.CreateDirectory(tempFolder);

									newTempFile = Path.Combine(tempFolder, "Thumbnail.png");
									// The copy always has the same name, Thumbnail.png, and
									// overwrites any earlier copy.
									File.Copy(thumbnailFile, newTempFile, true);

									thumbnailSettings.Type = 2;
									thumbnailSettings.ImagePath = newTempFile;
									document.SetProperties(properties);

									var currentProperties = document.GetProperties();
									Logger.LogInformation("Current image is " + currentProperties.ThumbnailSettings.ImagePath);
								}

								Logger.LogInformation("Saving document...");
								document.SaveAs(tempFilePath);
								document.CloseDoc();
							}

							if (File.Exists(tempFilePath.Replace("__temp__", ""))) File.Delete(tempFilePath);
							// newTempFile stays empty when no thumbnail was set, and File.Exists
							// is false for an empty path, so nothing is deleted then.
							if (IsDashboard(tempFilePath, ReduceList) && File.Exists(newTempFile))
							{
								File.Delete(newTempFile);
							}
							if (File.Exists(fileName))
							{
								File.Delete(fileName);
							}
							Logger.LogInformation($"Renaming {tempFilePath} into {fileName}");
							// The placeholder becomes the final document, for example
							// __temp__Sales.qvw becomes Sales.qvw.
							File.Move(tempFilePath, fileName);

							// Logs whose names contain __temp__ are removed from the folder that
							// holds the -prj folder.
							var oldHomeDir = new DirectoryInfo(path.Substring(0, path.LastIndexOf('\\') + 1));
							var oldHomeExecutionLogs = oldHomeDir.EnumerateFiles("*__temp__*.log");
							foreach (var tempLog in oldHomeExecutionLogs)
							{
								tempLog.Delete();
							}
						}
						else
						{
							Logger.LogError($"Error while creating: file is not created: {tempFilePath}");
						}
					}
					else
					{
						Logger.LogError($"Path {path} is invalid");
					}

					var time = (DateTime.Now - startTime).TotalSeconds;
					Logger.LogInformation($"Processed {i + 1} docs of {Dirs.Length} in {time}s");

					result.Add(outp.GetActionResult("Done"));
				}
			}
			finally
			{
				// Errors from Quit are swallowed, so they never replace an exception or a return
				// value coming from the loop.
				try
				{
					qlik.Quit();
				}
				catch { }
			}

			Logger.LogInformation($"Finished processing");
			// A single invalid path or missing placeholder turns the whole result into null, even
			// though result already holds entries.
			if (JobsCompleted == Dirs.Length)
			{
				return result;
			}
			return null;
		}

		/// <summary>
		/// Creates QlikView through its ProgID. If the process it gets started more than a minute
		/// ago, or already has an active document, the class objects are revoked and the method
		/// retries until it gets a fresh, empty instance; the retries have no limit.
		/// </summary>
		public object GetQlik()
		{
			var progId = "QlikTech.QlikView";
			var qlikViewType = Type.GetTypeFromProgID(progId);
			dynamic app = Activator.CreateInstance(qlikViewType);
			int id = app.GetProcessId();
			var qvProc = Process.GetProcessById(id);
			if (qvProc.StartTime <= DateTime.Now.AddMinutes(-1) || app.ActiveDocument() != null)
			{
				app.RevokeClassObjects();
				return GetQlik();
			}

			// Unless QOps-ShowQlik is "true" in any letter case, the process's main window handle
			// is passed to WindowMover.SetWindowPos.
			var showQlik = Environment.GetEnvironmentVariable("QOps-ShowQlik", EnvironmentVariableTarget.Process)?.ToLower();
			if (showQlik != "true")
			{
				WindowMover.SetWindowPos(qvProc.MainWindowHandle, 0, 0, 0, 0, 0, 0x0096);
			}

			return app;
		}

		/// <summary>
		/// Patterns match the whole string passed in, case-insensitively. For example, "*Sales*"
		/// matches D:\apps\Sales.qvw but "Sales.qvw" does not; an empty pattern list gives false.
		/// </summary>
		public bool IsDashboard(string path, string[] filter)
		{
			return filter.Any(f => new WildcardPattern(f, WildcardOptions.IgnoreCase).IsMatch(path));
		}

		/// <summary>
		/// Turns every matched .qvw into a -prj folder plus per-variable XML files and returns the
		/// original file to its place. A document that cannot be opened, or whose -prj folder stays
		/// empty, adds no result and makes the method return null.
		/// </summary>
		public override IEnumerable<QopsActionResult> PrepareDocuments(
				bool includeBookmarks,
				string RootDir,
				bool maintainExtensions,
				string[] ReduceList,
				bool allBookmarks,
				string[] Filter,
				bool allSheets, // not needed for LLDM
				bool allVariables, // not needed for LLDM
				bool noData, // not needed fo LLDM
				bool skipCustomProperties,
				string sortFilters = null)
		{
			Logger.LogInformation($"Working as: {Environment.UserDomainName}\\{Environment.UserName}");
			int JobsCompleted = 0;
			Logger.LogInformation("Found qvws:");
			// Deferred like the build filters, so FromString runs again for each file tested.
			var filters = Filter.Select(x => QlikViewPrepareFilter.FromString(x));
			// A file is processed only if at least one filter name matches its file name.
			var files = Directory.GetFiles(RootDir, "*.qvw", SearchOption.AllDirectories).Where(x =>
				filters.FirstOrDefault(f => new WildcardPattern(f.Name, WildcardOptions.IgnoreCase).IsMatch(Path.GetFileName(x))) != null).ToArray();
			for (int i = 0; i < files.Length; i++)
			{
				Logger.LogInformation($"{files[i]}");
			}

			var result = new List<QopsActionResult>();

			// If no match is found, return success and do not show terminal
			if (files.Length == 0)
			{
				return result;
			}

			// One QlikView instance is shared by every file and quit in the finally block.
			dynamic qlik = GetQlik();

			try
			{
				for (int i = 0; i < files.Length; i++)
				{
					var outp = new QlikSenseBaseOutput
					{
						Name = files[i]
					};

					var startTime = DateTime.Now;
					var path = files[i];
					if (path.StartsWith("Microsoft.PowerShell.Core\\FileSystem::"))
					{
						path = path.Replace("Microsoft.PowerShell.Core\\FileSystem::", "");
					}
					if (File.Exists(path))
					{
						// The untouched original is kept in a __temp__ copy, because the data is
						// removed from the file at path below. The copy is moved back when the
						// document is done, and also when its -prj folder stays empty.
						var tempFilePath = path.Replace(".qvw", "__temp__.qvw");
						// Any stale copy is deleted first, because File.Copy without overwrite
						// throws when the target exists. For example, Sales.qvw is copied to
						// Sales__temp__.qvw.
						if (File.Exists(tempFilePath)) File.Delete(tempFilePath);
						File.Copy(path, tempFilePath);
						var prjFolder = path.Substring(0, path.LastIndexOf(".qvw")) + "-prj";
						Logger.LogInformation("Create: " + prjFolder);
						// The -prj folder is emptied by deleting and recreating it, so it holds
						// only what the following save produces.
						if (Directory.Exists(prjFolder)) Directory.Delete(prjFolder, true);
						Directory.CreateDirectory(prjFolder);
						dynamic doc;
						try
						{
							doc = qlik.OpenDocEx(path, 0, false);
						}
						catch
						{
							// Same single retry with a fresh instance as in the build, but the
							// first exception is not logged here.
							System.Runtime.InteropServices.Marshal.ReleaseComObject(qlik);
							qlik = GetQlik();
							doc = qlik.OpenDocEx(path, 0, false);
						}
						// On a null document, the __temp__ copy and the empty -prj folder remain
						// on disk and the loop moves to the next file.
						if (doc == null)
						{
							Logger.LogError("Cannot open document: " + path);
							continue;
						}
						try
						{
							// Failures of DisableWebView are ignored.
							qlik.DisableWebView(true);
						}
						catch
						{
						}
						doc.RemoveAllData();
						// Overwrites the file at path with the data-less document; the __temp__
						// copy still holds the original.
						doc.SaveAs(path);
						// Only top-level files of -prj are rewritten. Literal replacements mark
						// every NOT_PRESENT and IS_VAR type and every false Present flag as
						// present, and each file is written with the configured line-ending style.
						foreach (var prjFile in Directory.GetFiles(prjFolder))
						{
							string res = File.ReadAllText(prjFile);
							res = res.Replace("<Present>false</Present>", "<Present>true</Present>").Replace("<Type>NOT_PRESENT</Type>", "<Type>PRESENT</Type>").Replace("<Type>IS_VAR</Type>", "<Type>PRESENT</Type>");
							var qsFileAdapter = new QsFileAdapter(RootDir, Logger, SerializationService);
							qsFileAdapter.WriteWithRetries(prjFile, res, Config.EOLStyle);
						}

						// The reduce copy is saved from the document after its data was removed.
						if (IsDashboard(path, ReduceList))
						{
							Logger.LogInformation("Started creating reduced file");
							var reduceFileFolder = path.Substring(0, path.LastIndexOf(".qvw")) + "-Reduce";
							if (!Directory.Exists(reduceFileFolder))
							{
								Directory.CreateDirectory(reduceFileFolder);
							}
							path = path.Replace('/', '\\');
							var shortname = path.Substring(path.LastIndexOf('\\') + 1);
							var reduceFile = reduceFileFolder + '/' + shortname;
							doc.SaveAs(reduceFile);
							// D:\apps\Sales-Reduce/Sales.qvw becomes
							// D:\apps\Sales-Reduce\Sales.qv_. An existing .qv_ is deleted first,
							// because File.Move throws when the target exists.
							var reduceFileWithExtensionReplaced = reduceFile.Replace('/' + shortname, '\\' + shortname.Replace(".qvw", ".qv_"));
							if (File.Exists(reduceFileWithExtensionReplaced)) File.Delete(reduceFileWithExtensionReplaced);
							File.Move(reduceFile, reduceFileWithExtensionReplaced);
							Logger.LogInformation("Finished creating reduced file");
						}
						Logger.LogInformation("Preparing to work with variables");
						// The search is recursive here. An empty folder is treated as a failure:
						// the original is restored and the file gets no result.
						if (Directory.GetFiles(prjFolder, "*", SearchOption.AllDirectories).Length > 0)
						{
							JobsCompleted++;
							doc.Activate();

							// Holds a leading backslash, for example "\Sales.qvw", which varPath
							// below relies on.
							var docFileName = path.Substring(path.LastIndexOf("\\"));
							var dir = path.Replace(".qvw", "_variables");
							if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

							var writtenVariableFiles = new Dictionary<string, object>();

							var vars = doc.GetVariableDescriptions();
							if (vars == null)
							{
								Logger.LogError("Vars is null");
							}

							var docVars = new Dictionary<string, string>();
							var variableIndex = 0;

							var variableCount = 0;
							try
							{
								// A TargetInvocationException from the COM call is unwrapped, so
								// callers see the underlying error.
								variableCount = (int)vars.Count;
							}
							catch (System.Reflection.TargetInvocationException ex)
							{
								throw ex.InnerException;
							}

							Logger.LogInformation("");
							Logger.LogInformation("Searching for variables");
							Logger.LogInformation(variableCount);
							variableIndex = 0;
							for (; variableIndex < variableCount; variableIndex++)
							{
								var variableDescription = vars.Item(variableIndex);
								var variable = doc.Variables(variableDescription.Name);
								var name = (string)variableDescription.Name;
								var content = (string)variable.GetRawContent();
								// A duplicate name keeps its first content, while the progress
								// index still counts every description.
								if (!docVars.ContainsKey(name))
								{
									docVars.Add(name, content);
								}
								Logger.LogInformation($"[{variableIndex + 1}/{variableCount}] Found variable {name}");
							}
							Logger.LogInformation("");
							Logger.LogInformation("Saving variables");
							variableIndex = 0;
							// Writes one file per variable, with the layout
							// Variables/Variable/Name and Content. For example, vToday in
							// D:\apps\Sales.qvw goes to D:\apps\Sales_variables\Sales_vToday.xml.
							foreach (var variableName in docVars.Keys)
							{
								var docFile = new XmlDocument();
								var topNode = docFile.AppendChild(docFile.CreateElement("Variables"));
								var content = docVars[variableName];
								var variableNode = topNode.AppendChild(docFile.CreateElement("Variable"));
								var nodeX = variableNode.AppendChild(docFile.CreateElement("Name"));
								var text = docFile.CreateTextNode(variableName);
								nodeX.AppendChild(text);
								nodeX = variableNode.AppendChild(docFile.CreateElement("Content"));
								text = docFile.CreateTextNode(content);
								nodeX.AppendChild(text);
								var varPath = path.Replace(".qvw", "_variables") + docFileName.Replace(".qvw", "_" + variableName + ".xml");

								if (File.Exists(varPath))
								{
									string oldXml = docFile.InnerXml;
									var oldDocument = new XmlDocument();
									oldDocument.Load(varPath);
									string newXml = oldDocument.InnerXml;
									// The existing file is rewritten only when its InnerXml text
									// differs, so unchanged variables leave their files untouched.
									if (!oldXml.Equals(newXml))
									{
										docFile.Save(varPath);
									}
									oldDocument = null;
								}
								else
								{
									docFile.Save(varPath);
								}

								Logger.LogInformation($"[{variableIndex + 1}/{variableCount}] Processed variable: {variableName}");
								// Paths are recorded even when the file was not rewritten, so the
								// cleanup below keeps them.
								if (!writtenVariableFiles.ContainsKey(varPath))
								{
									writtenVariableFiles.Add(varPath, "");
								}
								variableIndex++;
								docFile = null;
								topNode = null;
								nodeX = null;
								text = null;
								variableNode = null;
							}

							Logger.LogInformation("");
							Logger.LogInformation($"Folder with xml {path.Replace(".qvw", "_variables")}");
							// Every file in the _variables folder whose path, compared
							// case-insensitively, was not written in this run is deleted,
							// including files that are not XML. Variables removed from the
							// document therefore lose their files.
							var xmlFiles = Directory.GetFiles(path.Replace(".qvw", "_variables"), "*");
							Logger.LogInformation("");
							Logger.LogInformation("Starting searching deleted vars in");
							var xmlFilesToCheck = new Dictionary<string, string>();
							foreach (var xmlFile in xmlFiles)
							{
								xmlFilesToCheck.Add(xmlFile, "");
							}
							var j = 1;
							var xmlFileCount = xmlFiles.Length;
							foreach (var xmlFile in xmlFilesToCheck.Keys)
							{
								var trash = true;
								Logger.LogInformation($"[{j}/{xmlFileCount}] Checking file {xmlFile.Substring(xmlFile.LastIndexOf('\\') + 1)}");
								foreach (var writtenFile in writtenVariableFiles.Keys)
								{
									if (xmlFile.ToUpper().Equals(writtenFile.ToUpper()))
									{
										trash = false;
										break;
									}
								}
								if (trash)
								{
									File.Delete(xmlFile);
								}
								j++;
							}
							Logger.LogInformation("Finished searching deleted vars");

							// The data-less file is discarded and the untouched original is moved
							// back from the __temp__ copy.
							doc.CloseDoc();
							File.Delete(path);
							File.Move(tempFilePath, path);
						}
						else
						{
							Logger.LogError($"Error while processing: prj floder is empty for file  {path}");
							doc.CloseDoc();
							File.Delete(path);
							File.Move(tempFilePath, path);
							continue;
						}
						Logger.LogInformation($"Finished with doc: {path}");

						// reset doc properties on qvw update
						string docPropertiesFileName = Path.Combine(prjFolder, "DocProperties.xml");
						// Both helpers call XmlDocument.Load, which throws when DocProperties.xml
						// or QlikViewProject.xml is missing from -prj.
						ResetDocProperties(docPropertiesFileName);
						string projFileName = Path.Combine(prjFolder, "QlikViewProject.xml");
						ChangeComments(projFileName);
					}
					else
					{
						Logger.LogError($"Path {path} is invalid");
					}


					var time = (DateTime.Now - startTime).TotalSeconds;
					Logger.LogInformation($"Processed {i + 1} docs of {files.Length} in {time}s");

					result.Add(outp.GetActionResult("Done"));
				}
			}
			finally
			{
				try
				{
					qlik.Quit();
				}
				catch { }
			}

			Logger.LogInformation($"Finished processing files");
			// Returns null unless every matched file reached the variable export.
			if (JobsCompleted == files.Length)
			{
				return result;
			}
			return null;
		}

		/// <summary>
		/// Only the first match of each element anywhere in the document is changed, and missing
		/// elements are skipped. The reload-time fields are set to "0" and ScriptTabActiveTab to
		/// "1", whatever the document's reload history.
		/// </summary>
		private static void ResetDocProperties(string docXmlPath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(docXmlPath);

			// Update the values in DocProperties.xml
			XmlNode lastReloadTimeAsString = doc.SelectSingleNode("//LastReloadTimeAsString");
			if (lastReloadTimeAsString != null)
			{
				lastReloadTimeAsString.InnerText = "0";
			}

			XmlNode lastReloadTime = doc.SelectSingleNode("//LastReloadTime");
			if (lastReloadTime != null)
			{
				lastReloadTime.InnerText = "0";
			}

			XmlNode lastReloadTimeAsISOString = doc.SelectSingleNode("//LastReloadTimeAsISOString");
			if (lastReloadTimeAsISOString != null)
			{
				lastReloadTimeAsISOString.InnerText = "0";
			}

			XmlNode scriptTabActiveTab = doc.SelectSingleNode("//ScriptTabActiveTab");
			if (scriptTabActiveTab != null)
			{
				scriptTabActiveTab.InnerText = "1";
			}

			SaveXmlWithBom(doc, docXmlPath);
		}

		private static void ChangeComments(string qlikViewProjectXmlPath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(qlikViewProjectXmlPath);


			// Every comment containing "Last project change" is replaced with one comment of fixed
			// text.
			XmlNodeList commentNodes = doc.SelectNodes("//comment()");
			foreach (XmlNode commentNode in commentNodes)
			{
				if (commentNode.InnerText.Contains("Last project change"))
				{
					string newComment = "Last project change: 2024-01-01 01:01:01 (2024-01-01 01:01:01)";
					XmlComment newCommentNode = doc.CreateComment(newComment);
					commentNode.ParentNode.ReplaceChild(newCommentNode, commentNode);
				}
			}

			// Save the changes
			SaveXmlWithBom(doc, qlikViewProjectXmlPath);
		}

		/// <summary>
		/// Overwrites the file as indented UTF-8 with a byte order mark and with no XML declaration
		/// written by the writer.
		/// </summary>
		private static void SaveXmlWithBom(XmlDocument doc, string filePath)
		{
			XmlWriterSettings settings = new XmlWriterSettings
			{
				Encoding = new System.Text.UTF8Encoding(true), // UTF-8 with BOM
				Indent = true,
				OmitXmlDeclaration = true
			};

			using (XmlWriter writer = XmlWriter.Create(filePath, settings))
			{
				doc.Save(writer);
			}
		}

		/// <summary>
		/// Builds with bookmarks on and in-place off. It then mirrors rootDir into target and
		/// copies the files there, and it does this even when the build returned null, whose result
		/// is passed back unchanged.
		/// </summary>
		public override IEnumerable<QopsActionResult> Release(
			bool allSheets,
			bool allPublishedSheets,
			bool reload,
			string rootDir,
			string target,
			string[] reduceList,
			string[] filter,
			bool skipCustomProperties,
			Dictionary<string, string> placeholders,
			bool inplace,
			bool removeArtefacts = false,
			string sortFilter = null)
		{
			var result = BuildDocuments(allSheets, allPublishedSheets, true, true, rootDir, false, reduceList, reload, false, filter, skipCustomProperties, placeholders, false);

			if (!Directory.Exists(target))
			{
				Directory.CreateDirectory(target);
			}

			// Patterns are matched against full paths. Anything inside -prj, _variables or -Reduce
			// folders, any path containing ".git", and any .xml, .vbs or .log file are left out.
			string[] excludeFiles = new string[] { "*-prj", $"*-prj{Path.DirectorySeparatorChar}*", "*_variables", $"*_variables{Path.DirectorySeparatorChar}*", "*-Reduce", $"*-Reduce{Path.DirectorySeparatorChar}*", "*.git*", "*.xml", "*.vbs", "*.log" };

			var files = Directory.GetFiles(rootDir, "*", SearchOption.AllDirectories).Where(x => excludeFiles.FirstOrDefault(f => new WildcardPattern(f, WildcardOptions.IgnoreCase).IsMatch(x)) == null).ToArray();
			var dirs = GetAllAccessibleDirectories(rootDir, "", null)
				.Where(x => excludeFiles.FirstOrDefault(f => new WildcardPattern(f, WildcardOptions.IgnoreCase).IsMatch(x)) == null).ToArray();
			foreach (var d in dirs)
			{
				// Keeps the relative layout: with rootDir D:\src and target D:\out, D:\src\apps
				// maps to D:\out\apps.
				var targetDir = target + d.Replace(rootDir, "");
				if (!Directory.Exists(targetDir))
				{
					Directory.CreateDirectory(targetDir);
				}
			}
			Logger.LogInformation("Moving files:");
			foreach (var f in files)
			{
				Logger.LogInformation(f);
				// Existing files in the target are overwritten.
				File.Copy(f, target + f.Replace(rootDir, ""), true);
			}
			return result;
		}

		public override IEnumerable<QopsActionResult> Reload(
			string rootDir,
			string Name,
			string ServiceUrl,
			bool detached,
			Dictionary<string, string> placeholders,
			bool wait,
			bool showLogs,
			int tail,
			string sortFilters = null)
		{
			// Asks QmsApiHelper to reload the task named Name at ServiceUrl and blocks until that
			// finishes, then returns null.
			var qmsHelper = new QmsApiHelper(Logger)
			{
				ServiceUrl = ServiceUrl
			};
			qmsHelper.ReloadTaskAsync(Name).GetAwaiter().GetResult();
			return null;
		}

		public override List<IAppInfo> ShowApps(string RootDir, string[] filters)
		{
			Logger.LogInformation("Available apps:");

			var parsedFilters = filters.Select(x => QlikViewPrepareFilter.FromString(x));

			Logger.LogInformation("Applied filters: ");
			foreach (var filter in parsedFilters)
			{
				Logger.LogInformation(filter);
			}
			Logger.LogInformation("");

			// Uses the recursive helper, so .qvw files under hidden folders are not listed.
			var accessibleFiles = GetAllAccessibleFiles(RootDir, "*.qvw", null);
			var files = accessibleFiles.Where(x => parsedFilters.Any(f => new WildcardPattern(f.Name, WildcardOptions.IgnoreCase).IsMatch(Path.GetFileName(x))));

			foreach (var file in files)
			{
				Logger.LogDebug(file);
			}

			var configurator = new QopsConfigurator(Cmdlet, Logger);
			var config = configurator.GetConfigOrConfigure(true, false);

			// All-empty filters are saved as "*". Otherwise string.Join combines each filter's
			// ToString text with ";". The value is stored both in the config and in the static
			// SavedApps field.
			if (parsedFilters.All(x => x.IsEmpty))
			{
				config.Filter = "*";
			}
			else
			{
				config.Filter = string.Join(";", parsedFilters);
			}
			QopsModuleCommands.QopsGetApps.SavedApps = config.Filter;

			var res = files.Select(x =>
			{
				var remoteApp = new ViewAppInfo();
				// The name is the text before the first dot, so Sales.v2.qvw yields "Sales".
				remoteApp.Name = Path.GetFileName(x).Split('.')[0];
				remoteApp.Path = x;
				return remoteApp;
			}).ToList();

			return res.Select(x => (IAppInfo)x).ToList();
		}

		public override void SetAppOwner(string appId, string owner)
		{
			// QlikView documents have no owner here, so this always throws.
			throw new NotSupportedException("This method is not supported for QlikView");
		}

		/// <summary>
		/// Reads TEMP from the process scope, then the user scope, then the machine scope, and
		/// returns the first non-empty value. If all three are empty it falls back to a fixed path.
		/// </summary>
		private string GetEnvironmentTemp()
		{
			string tempDir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Process);
			if (!string.IsNullOrEmpty(tempDir))
				return tempDir;

			tempDir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User);
			if (!string.IsNullOrEmpty(tempDir))
				return tempDir;

			tempDir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
			if (!string.IsNullOrEmpty(tempDir))
				return tempDir;

			return "C://Temp";

		}

		/// <summary>
		/// Name of the document variable that the reduced build points at the .qv_ file before
		/// reloading.
		/// </summary>
		private static string vModelFilePath = "vModelFilePath";
	}
}
