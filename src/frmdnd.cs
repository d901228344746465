/*
 * Shows a small always-on-top drop target centred on the mouse pointer and, for each item dropped
 * on it, writes a block of "key: value" lines to standard output, ended by a blank line, then
 * exits; diagnostics go to standard error. Arguments pick a drop mode and the folder for files the
 * tool creates. Plain files are reported directly, a dropped bitmap is first saved as PNG, and
 * Outlook drops are resolved through the running Outlook's current selection over COM late
 * binding. Clearing AllowDrop when a drop starts turns off the click, leave and timer exits until
 * processing ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace AppxTools {
	public partial class frmDnD : Form {
		/// <summary>
		/// Selects what addDropFile reports: both (value zero, so the default when no argument
		/// names a mode) reports files and folders without expanding folders, dir reports only
		/// folders, file reports only files, and tree walks folders recursively and reports the
		/// files found but never the folders themselves.
		/// </summary>
		enum DropMode { both, dir, file, tree }
		private DropMode _mode;
		/// <summary>
		/// Number of blocks written with type "file" for the current file-list drop; it is reset at
		/// the start of that branch and printed after it. Folders and Outlook items never add to
		/// it.
		/// </summary>
		private int fileCount = 0;

		#region log
		/// <summary>
		/// Diagnostics go to standard error so that standard output carries only the item blocks
		/// and the final file count.
		/// </summary>
		public static void err(string s) {
			Console.Error.WriteLine(s);
		}
		public static void err(Exception ex) {
			err(ex.ToString());
		}
		public static string stamp() {
			return stamp(DateTime.Now);
		}
		/// <summary>
		/// Gives 18 digits, from the year down to ten-thousandths of a second, so names built from
		/// it sort in time order; getDropPath uses it for file names.
		/// </summary>
		public static string stamp(DateTime dt) {
			return dt.ToString("yyyyMMddHHmmssffff");
		}
		#endregion

		/// <summary>
		/// Folder where generated files (PNG images, saved Outlook items and attachments) are
		/// written; the system temp path unless an argument names an existing directory.
		/// </summary>
		private string _dir = Path.GetTempPath();

		/// <summary>
		/// Each argument is first tried as a DropMode name, ignoring case; one that fails to parse
		/// becomes the output folder if such a directory exists and is otherwise ignored. Later
		/// arguments override earlier ones, so "file tree" ends in tree mode.
		/// </summary>
		public frmDnD(string[] args) {
			foreach (string s in args) {
				try {
					_mode = (DropMode)Enum.Parse(typeof(DropMode), s.ToLower(), true);
				} catch (Exception) {
					if (Directory.Exists(s)) {
						_dir = s;
					}
				}
			}

			InitializeComponent();
		}

		/// <summary>
		/// Moves the window so its top-left corner lies half its width left and half its height up
		/// from the pointer, putting the drop target under the cursor when it first appears.
		/// </summary>
		private void frmDnD_Shown(object sender, EventArgs e) {
			this.Location = new Point(
				Control.MousePosition.X - (this.Width / 2),
				Control.MousePosition.Y - (this.Height / 2)
			);
		}

		/// <summary>
		/// A click closes the tool without output, but only before a drop; once a drop starts
		/// AllowDrop is false and clicks do nothing.
		/// </summary>
		private void label1_MouseClick(object sender, MouseEventArgs e) {
			if (label1.AllowDrop) {
				Application.Exit();
			}
		}

		/// <summary>
		/// Leaving the target starts the two-second timer; entering it again or dragging over it
		/// stops the timer, so the tool quits only if the pointer stays away.
		/// </summary>
		private void label1_MouseLeave(object sender, EventArgs e) {
			timer1.Start();
		}

		/// <summary>
		/// Fires after the pointer has been away for the timer interval; the AllowDrop check makes
		/// it do nothing once a drop has started.
		/// </summary>
		private void timer1_Tick(object sender, EventArgs e) {
			if (label1.AllowDrop) {
				Application.Exit();
			}
		}

		private void label1_MouseEnter(object sender, EventArgs e) {
			timer1.Stop();
		}

		/// <summary>
		/// Accepting the drag also cancels any pending timed exit.
		/// </summary>
		private void label1_DragEnter(object sender, DragEventArgs e) {
			timer1.Stop();
			// Only a copy is taken, so the source never deletes or moves the original.
			e.Effect = DragDropEffects.Copy;
			toolTip1.Active = true;
		}

		/// <summary>
		/// Handles the whole drop on the UI thread and exits when done, whatever was dropped.
		/// AllowDrop is cleared first, which refuses further drops and disables the click, leave
		/// and timer exits. The bar starts with a maximum of zero, and each branch raises it as
		/// items become known.
		/// </summary>
		private void label1_DragDrop(object sender, DragEventArgs e) {
			label1.AllowDrop = false;
			progressBar1.Maximum = 0;
			progressBar1.Step = 1;
			progressBar1.Value = 0;
			progressBar1.Visible = true;

			// Logs every format the source offers, with its data, to standard error, which shows
			// which branch a given source will take.
			foreach (string f in e.Data.GetFormats()) {
				Console.Error.WriteLine("Format: " + f +
					" " + e.Data.GetDataPresent(f).ToString() +
					"\n" + e.Data.GetData(f)
				);
			}

			// Branches are tried in order: a shell file list, then an Outlook item drag, then
			// picture data. Anything else writes no blocks.
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				string[] dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
				progressBar1.Maximum = dropped.Length;
				fileCount = 0;
				foreach (string file in dropped) {
					addDropFile(file);
				}
				Console.WriteLine("File Count: " + fileCount.ToString());
			} else if (e.Data.GetDataPresent("RenPrivateItem")) {
				ComOutlookDrop(e);
			} else if (e.Data.GetDataPresent(DataFormats.EnhancedMetafile)) {
				Image img = (Image)e.Data.GetData(DataFormats.Bitmap, true);
				if (img != null) {
					string file = getDropPath(".png");
					img.Save(file, System.Drawing.Imaging.ImageFormat.Png);
					addDropFile(file);
				}
			}
			// Ends the process after reporting, even when nothing matched, so each run handles a
			// single drop.
			Application.Exit();
		}

		/// <summary>
		/// A drag that passes over without dropping closes the tool, unless a drop has already
		/// begun.
		/// </summary>
		private void label1_DragLeave(object sender, EventArgs e) {
			if (label1.AllowDrop) {
				Application.Exit();
			}
		}

		/// <summary>
		/// Writes one block for a path and advances the progress label; the step comes before any
		/// filtering, so skipped paths still count. A block holds path, name and type, then for
		/// files the extension, size in bytes and the registered open command when found, then any
		/// non-empty props, then a blank line. In tree mode it calls itself per entry: one dropped
		/// folder holding two files and one subfolder moves the label through 1 / 1, 2 / 3, 3 / 3
		/// and 4 / 4.
		/// </summary>
		private void addDropFile(string path, IDictionary<string, string> props = null, string mtype = "file") {
			progressBar1.PerformStep();
			label1.Text = progressBar1.Value.ToString() + " / " + progressBar1.Maximum.ToString();
			label1.Refresh();

			bool isFolder = false;
			if (Directory.Exists(path)) {
				if (_mode == DropMode.file) {
					return;
				}
				if (_mode == DropMode.tree) {
					// recursion
					string[] files, dirs;
					try {
						files = Directory.GetFiles(path);
						dirs = Directory.GetDirectories(path);
					} catch (UnauthorizedAccessException ex) {
						// A folder that can't be read is skipped, and the rest of the drop goes on.
						err(ex);
						return;
					}
					// The maximum grows by each listing before its entries are stepped, so Value
					// keeps up with it; files go before subfolders, so a folder's own files are
					// reported before anything deeper.
					progressBar1.Maximum += files.Length;
					foreach (string file in files) {
						addDropFile(file);
					}
					progressBar1.Maximum += dirs.Length;
					foreach (string dir in dirs) {
						addDropFile(dir);
					}
					return;
				} else {
					mtype = "folder";
					isFolder = true;
				}
			} else if (_mode == DropMode.dir || !File.Exists(path)) {
				// Reached for a non-directory in dir mode, or when the path is not an existing
				// file.
				return;
			}

			// invoke native via cli/node-ffi on windows needs UTF-8
			path = UTF8Encoding.UTF8.GetString(UTF8Encoding.UTF8.GetBytes(path));

			// Set per item so every block goes out as UTF-8, with no byte order mark. The round
			// trip above turns unpaired surrogates into U+FFFD.
			Console.OutputEncoding = new UTF8Encoding(false);
			// Each line is "key: value"; the blank line written at the end separates this block
			// from the next.
			Console.WriteLine("path: " + path);
			Console.WriteLine("name: " + Path.GetFileName(path));
			Console.WriteLine("type: " + mtype);

			if (!isFolder) {
				string ext = Path.GetExtension(path).ToLower();
				// Writes the lower-cased extension without its dot, so "Report.PDF" gives "pdf",
				// and a name with no extension gives an empty value.
				Console.WriteLine("ext: " + (ext.StartsWith(".") ? ext.Substring(1) : ext));
				Console.WriteLine("size: " + new FileInfo(path).Length.ToString());
				// The lookup uses the extension with its dot; a null result, when any registry
				// step is missing, writes no command line.
				string command = getWindowsCommandForExtension(ext, "open");
				if (command != null) {
					Console.WriteLine("command: " + command);
				}
			}
			// Extra properties come from Outlook items and saved attachments. Null values are
			// skipped, the rest pass through the same UTF-8 round trip as the path, and an empty
			// result writes nothing.
			if (props != null) {
				foreach (KeyValuePair<string, string> prop in props) {
					if (prop.Value == null) {
						continue;
					}
					string value = UTF8Encoding.UTF8.GetString(UTF8Encoding.UTF8.GetBytes(prop.Value));
					if (value != string.Empty) {
						Console.WriteLine(prop.Key + ": " + value);
					}
				}
			}
			// Only blocks of type "file" count, so folders and Outlook items written here leave
			// fileCount unchanged.
			fileCount += (mtype == "file" ? 1 : 0);
			Console.WriteLine("");
		}

		/// <summary>
		/// Builds a path in the output folder from the current stamp plus the extension of the
		/// given name, retrying while a file of that name exists; "notes.txt" gives a stamp
		/// followed by ".txt", and the default empty name gives no extension. Only existence is
		/// checked here; the caller creates the file.
		/// </summary>
		private string getDropPath(string file = "") {
			string path;
			string ext = Path.GetExtension(file);
			do {
				path = Path.Combine(_dir, stamp() + ext);
			} while (File.Exists(path));
			return path;
		}

		/// <summary>
		/// Looks up a shell command in HKEY_CLASSES_ROOT in three steps: the extension key's
		/// default value gives a class name; if that class has a CurVer default value, that name is
		/// used instead; then the default value of the class's shell, command name and command
		/// subkey is returned. A missing dot is added, so "txt" and ".txt" read the same key, and
		/// any missing step yields null.
		/// </summary>
		private static string getWindowsCommandForExtension(string extension, string command) {
			string fileClass = null;
			string cur = null;
			string registryCommandString = null;

			if (extension.StartsWith(".")) {
				fileClass = readRegistryString("HKEY_CLASSES_ROOT", extension, "");
			} else {
				fileClass = readRegistryString("HKEY_CLASSES_ROOT", "." + extension, "");
			}

			if (fileClass != null) {
				cur = readRegistryString("HKEY_CLASSES_ROOT", fileClass + "\\CurVer\\", "");
				if (cur == null) {
					registryCommandString = readRegistryString("HKEY_CLASSES_ROOT", fileClass + "\\shell\\" + command + "\\command", "");
				} else {
					registryCommandString = readRegistryString("HKEY_CLASSES_ROOT", cur + "\\shell\\" + command + "\\command", "");
				}
			}
			return registryCommandString;
		}

		/// <summary>
		/// The path is the hive name, a backslash and the subkey, and an empty key reads that key's
		/// default value. Exceptions are logged to standard error.
		/// </summary>
		private static string readRegistryString(string hkey, string section, string key) {
			string output = null;
			try {
				// GetValue returns null when the key or the value is missing (Mono returns the
				// default for a missing key). A non-string value makes the cast throw, which yields
				// null.
				output = (string)Microsoft.Win32.Registry.GetValue(hkey + "\\" + section, key, null);
			} catch (Exception e) {
				Console.Error.WriteLine(e.ToString());
				output = null;
			}
			return output;
		}

		#region COM
		/// <summary>
		/// Calls a method by name on a COM object through late binding. Any failure, including a
		/// null target whose GetType call throws, is logged and returns null, so calls can be
		/// chained and a broken link only yields null further on.
		/// </summary>
		public static object ComCall(object target, string name, object[] args = null) {
			object ret = null;
			try {
				ret = target.GetType().InvokeMember(
					name, BindingFlags.InvokeMethod, null, target, args
				);
			} catch (Exception ex) {
				err(ex);
				ret = null;
			}
			return ret;
		}

		/// <summary>
		/// Reads a property by name the same way; failures, including a null target, return null
		/// and are logged, with just the property name, only when bErr is true. ComOutlookItem
		/// relies on this to probe properties an item type may lack.
		/// </summary>
		public static object ComProp(object target, string name, bool bErr = false) {
			object ret = null;
			try {
				ret = target.GetType().InvokeMember(
					name, BindingFlags.GetProperty, null, target, null
				);
			} catch (Exception) {
				if (bErr) {
					err("ComProp: " + name);
				}
				ret = null;
			}
			return ret;
		}

		/// <summary>
		/// Attaches to an Outlook instance that is already running, through the running object
		/// table, without starting one; if none is found the error is logged and null is returned.
		/// </summary>
		private object ComOutlook() {
			object instance = null;
			try {
				instance = Marshal.GetActiveObject("Outlook.Application");
			} catch (Exception ex) {
				err(ex);
			}
			return instance;
		}

		/// <summary>
		/// Collects an Outlook item's readable properties as strings in a key-sorted dictionary.
		/// The constructor reads the common properties, sets the type from MessageClass, then reads
		/// the per-type ones; the grouped helpers check the type themselves, so it must be set
		/// before any of them runs.
		/// </summary>
		class ComOutlookItem {
			public enum olType {
				_Unhandled = -1,
				Appointment, Contact, Journal, Mail, Meeting, Note, Post, Task,
			}

			public object item;
			public olType type = olType._Unhandled;
			public SortedDictionary<string, string> props
				= new SortedDictionary<string, string>();

			public ComOutlookItem(object itm) {
				item = itm;

				// common props

				addProp("AutoResolvedWinner");
				addProp("Categories");
				addProp("Class");
				addProp("CreationTime");
				addProp("DownloadState");
				addProp("EntryID");
				addProp("IsConflict");
				addProp("LastModificationTime");
				// MessageClass is matched exactly, so a class with an added suffix such as
				// "IPM.Note.Custom" stays _Unhandled; such items still get the common and non-note
				// properties, then only an error line.
				switch (addProp("MessageClass")) {
					case "IPM.Activity": type = olType.Journal; break;
					case "IPM.Appointment": type = olType.Appointment; break;
					case "IPM.Contact": type = olType.Contact; break;
					case "IPM.Note": type = olType.Mail; break;
					case "IPM.Post": type = olType.Post; break;
					case "IPM.StickyNote": type = olType.Note; break;
					case "IPM.Schedule.Meeting.Request": type = olType.Meeting; break;
					case "IPM.Task": type = olType.Task; break;
					default: type = olType._Unhandled; break;
				}
				addProp("MessageClass");
				addProp("Saved");
				addProp("Size");
				addProp("Subject");

				// all item types except Sticky Notes

				if (type != olType.Note) {
					// Notes skip this group and the attachments; every other type, unhandled ones
					// included, reads it.
					addProp("BillingInformation");
					addProp("Companies");
					addProp("ConversationID");
					addProp("ConversationIndex");
					addProp("ConversationTopic");
					addProp("Importance");
					addProp("Mileage");
					addProp("NoAging");
					addProp("OutlookInternalVersion");
					addProp("OutlookVersion");
					addProp("Sensitivity");
					addProp("UnRead");

					addPropsAttachments();
				}

				// specific props per item type

				switch (type) {
					case olType.Appointment: /*--------*/ {
						addProp("AllDayEvent");
						addProp("BusyStatus");
						addProp("Duration");
						addProp("End");
						addProp("EndInEndTimeZone");
						addProp("EndUTC");
						addProp("ForceUpdateToAllAttendees");
						addProp("GlobalAppointmentID");
						addProp("InternetCodepage");
						addProp("IsRecurring");
						addProp("Links");
						addProp("Location");
						addProp("MeetingStatus");
						addProp("MeetingWorkspaceURL");
						addProp("OptionalAttendees");
						addProp("Organizer");
						addProp("RecurrenceState");
						addPropsReminder();
						addProp("ReplyTime");
						addProp("RequiredAttendees");
						addProp("Resources");
						addProp("ResponseRequested");
						addProp("ResponseStatus");
						addProp("SendUsingAccount");
						addProp("Start");
						addProp("StartInStartTimeZone");
						addProp("StartUTC");
						return;
					}
					case olType.Contact: /*--------*/ {
						addProp("Account");
						addProp("AssistantName");
						addProp("AssistantTelephoneNumber");
						addProp("Birthday");
						addPropsAddress("Business");
						addProp("BusinessCardType");
						addProp("BusinessHomePage");
						addProp("CallbackTelephoneNumber");
						addProp("CarTelephoneNumber");
						addProp("Children");
						addProp("CompanyAndFullName");
						addProp("CompanyLastFirstNoSpace");
						addProp("CompanyLastFirstSpaceOnly");
						addProp("CompanyMainTelephoneNumber");
						addProp("CompanyName");
						addProp("ComputerNetworkName");
						addProp("CustomerID");
						addProp("Department");
						addProp("Email1Address");
						addProp("Email1AddressType");
						addProp("Email1DisplayName");
						addProp("Email2Address");
						addProp("Email2AddressType");
						addProp("Email2DisplayName");
						addProp("Email3Address");
						addProp("Email3AddressType");
						addProp("Email3DisplayName");
						addProp("FTPSite");
						addProp("FileAs");
						addProp("FirstName");
						addProp("FullName");
						addProp("FullNameAndCompany");
						addProp("Gender");
						addProp("GovernmentIDNumber");
						addProp("HasPicture");
						addProp("Hobby");
						addPropsAddress("Home");
						addProp("IMAddress");
						addProp("ISDNNumber");
						addProp("Initials");
						addProp("InternetFreeBusyAddress");
						addProp("IsMarkedAsTask");
						addProp("JobTitle");
						addProp("Journal");
						addProp("Language");
						addProp("LastFirstAndSuffix");
						addProp("LastFirstNoSpace");
						addProp("LastFirstNoSpaceAndSuffix");
						addProp("LastFirstNoSpaceCompany");
						addProp("LastFirstSpaceOnly");
						addProp("LastFirstSpaceOnlyCompany");
						addProp("LastName");
						addProp("LastNameAndFirstName");
						addPropsAddress("Mailing");
						addProp("ManagerName");
						addProp("MiddleName");
						addProp("MobileTelephoneNumber");
						addProp("NetMeetingAlias");
						addProp("NetMeetingServer");
						addProp("NickName");
						addProp("OfficeLocation");
						addProp("OrganizationalIDNumber");
						addPropsAddress("Other");
						addProp("PagerNumber");
						addProp("PersonalHomePage");
						addProp("PrimaryTelephoneNumber");
						addProp("Profession");
						addProp("RadioTelephoneNumber");
						addProp("ReferredBy");
						addPropsReminder();
						addProp("SelectedMailingAddress");
						addProp("Spouse");
						addProp("Suffix");
						addProp("TTYTDDTelephoneNumber");
						addPropsTask();
						addProp("TelexNumber");
						addProp("Title");
						addProp("User1");
						addProp("User2");
						addProp("User3");
						addProp("User4");
						addProp("WebPage");
						addProp("YomiCompanyName");
						addProp("YomiFirstName");
						addProp("YomiLastName");
						return;
					}
					case olType.Journal: /*--------*/ {
						addProp("ContactNames");
						addProp("DocPosted");
						addProp("DocPrinted");
						addProp("DocRouted");
						addProp("DocSaved");
						addProp("Duration");
						addProp("End");
						// Recipients is stored as the fixed text "(obj)" instead of being read.
						props.Add("Recipients", "(obj)");
						addProp("Start");
						addProp("Type");
						return;
					}
					case olType.Mail: /*--------*/ {
						addProp("AlternateRecipientAllowed");
						addProp("AutoForwarded");
						addProp("BCC");
						addProp("BodyFormat");
						addProp("CC");
						addProp("DeferredDeliveryTime");
						addProp("DeleteAfterSubmit");
						addProp("ExpiryTime");
						addProp("FlagRequest");
						addProp("InternetCodepage");
						addProp("IsMarkedAsTask");
						addProp("OriginatorDeliveryReportRequeste");
						addProp("Permission");
						addProp("PermissionService");
						addProp("ReadReceiptRequested");
						addProp("ReceivedByName");
						addProp("ReceivedOnBehalfOfName");
						addProp("ReceivedTime");
						addProp("RecipientReassignmentProhibited");
						addPropsReminder();
						addProp("RemoteStatus");
						addProp("ReplyRecipientNames");
						addProp("RetentionExpirationDate");
						addProp("RetentionPolicyName");
						addProp("SendUsingAccount");
						addProp("SenderEmailAddress");
						addProp("SenderEmailType");
						addProp("SenderName");
						addProp("Sent");
						addProp("SentOn");
						addProp("SentOnBehalfOfName");
						addProp("Submitted");
						addPropsTask();
						addProp("To");
						addProp("VotingOptions");
						addProp("VotingResponse");
						return;
					}
					case olType.Meeting: /*--------*/ {
						addProp("AutoForwarded");
						addProp("DeferredDeliveryTime");
						addProp("DeleteAfterSubmit");
						addProp("ExpiryTime");
						addProp("IsLatestVersion");
						addProp("Links");
						addProp("MeetingWorkspaceURL");
						addProp("OriginatorDeliveryReportRequeste");
						addProp("ReceivedTime");
						addProp("Recipients");
						addPropsReminder();
						addProp("ReplyRecipients");
						addProp("RetentionExpirationDate");
						addProp("RetentionPolicyName");
						addProp("SaveSentMessageFolder");
						addProp("SendUsingAccount");
						addProp("SenderEmailAddress");
						addProp("SenderEmailType");
						addProp("SenderName");
						addProp("Sent");
						addProp("SentOn");
						addProp("Submitted");
						return;
					}
					case olType.Note: /*--------*/ {
						addProp("Height");
						addProp("Left");
						addProp("Top");
						addProp("Width");
						return;
					}
					case olType.Post: /*--------*/ {
						addProp("BodyFormat");
						addProp("ExpiryTime");
						addProp("InternetCodepage");
						addProp("IsMarkedAsTask");
						addProp("ReceivedTime");
						addPropsReminder();
						addProp("SenderEmailAddress");
						addProp("SenderEmailType");
						addProp("SenderName");
						addProp("SentOn");
						addPropsTask();
						return;
					}
					case olType.Task: /*--------*/ {
						addProp("ActualWork");
						addProp("CardData");
						addProp("Complete");
						addProp("ContactNames");
						addProp("DateCompleted");
						addProp("DelegationState");
						addProp("Delegator");
						addProp("DueDate");
						addProp("InternetCodepage");
						addProp("IsRecurring");
						addProp("Ordinal");
						addProp("Owner");
						addProp("Ownership");
						addProp("PercentComplete");
						addPropsReminder();
						addProp("ResponseState");
						addProp("Role");
						addProp("SchedulePlusPriority");
						addProp("SendUsingAccount");
						addProp("StartDate");
						addProp("Status");
						addProp("StatusOnCompletionRecipients");
						addProp("StatusUpdateRecipients");
						addPropsTask();
						addProp("TotalWork");
						return;
					}
					default: {
						err("Unhandled item type");
						return;
					}
				}
			}

			/// <summary>
			/// Reads one property from obj, or from the item when obj is null, and stores it under
			/// key, or under the property name when key is null. The first stored value for a name
			/// wins and empty strings are never stored, yet the string is returned either way; a
			/// property that cannot be read returns an empty string.
			/// </summary>
			private string addProp(string name, object obj = null, string key = null) {
				if (obj == null) {
					obj = item;
				}
				object value = ComProp(obj, name, false);
				if (value != null) {
					if (key != null) {
						name = key;
					}
					string val = value.ToString();
					// Outlook's "no date", 1-1-4501 00:00:00, is stored as empty and so dropped.
					if (value.Equals(new DateTime(4501, 1, 1))) {
						val = "";
					}
					if (!props.ContainsKey(name) && (val != string.Empty)) {
						props.Add(name, val);
					}
					return val;
				}
				return string.Empty;
			}

			/// <summary>
			/// Reads one address group by prefix: "Home" reads HomeAddress, HomeAddressCity and the
			/// other address parts, then Home2TelephoneNumber, HomeFaxNumber and
			/// HomeTelephoneNumber; "Mailing" reads only the address parts.
			/// </summary>
			private void addPropsAddress(string name) {
				addProp(name + "Address");
				addProp(name + "AddressCity");
				addProp(name + "AddressCountry");
				addProp(name + "AddressPostalCode");
				addProp(name + "AddressPostOfficeBox");
				addProp(name + "AddressState");
				addProp(name + "AddressStreet");
				if (name != "Mailing") {
					addProp(name + "2TelephoneNumber");
					addProp(name + "FaxNumber");
					addProp(name + "TelephoneNumber");
				}
			}

			/// <summary>
			/// Stores the attachment count as AttachmentCount and each file name as
			/// Attachment1Name, Attachment2Name and so on, numbered from 1 because i is raised
			/// before use. Each attachment is released in a finally block, even when reading its
			/// name fails, and the collection after the loop.
			/// </summary>
			private void addPropsAttachments() {
				if (type == olType.Note) {
					return;
				}
				IEnumerable atts = (IEnumerable)ComProp(item, "Attachments");
				if (atts != null) {
					// The count is stored under its own key; the converted number is discarded.
					Convert.ToInt32(addProp("Count", atts, "AttachmentCount"));  // consume property
					int i = 0;
					foreach (object att in atts) {
						try {
							addProp("FileName", att, "Attachment" + (++i).ToString() + "Name");
						} catch (Exception ex) {
							err(ex);
						} finally {
							Marshal.ReleaseComObject(att);
						}
					}
					Marshal.ReleaseComObject(atts);
					atts = null;
				}
			}

			/// <summary>
			/// No Recipient type has Reminders.
			/// </summary>
			private void addPropsReminder() {
				// Only Appointment, Contact, Mail, Meeting and Task items read reminder fields.
				// Meeting reads ReminderSet and ReminderTime, Appointment reads ReminderSet and
				// the override and sound fields but no ReminderTime, and the others read all five.
				switch (type) {
					case olType.Appointment: case olType.Contact: case olType.Mail:
					case olType.Meeting: case olType.Task: {
						break;
					}
					default: {
						return;
					}
				}
				addProp("ReminderSet");  // Appointment, Contact, Task, Mail
				if (type != olType.Meeting) {
					addProp("ReminderOverrideDefault");
					addProp("ReminderPlaySound");
					addProp("ReminderSoundFile");
				}
				if (type != olType.Appointment) {
					addProp("ReminderTime");  // Contact, Task, Mail
				}
			}

			/// <summary>
			/// Tasks props for any RecipientType that includes the Recipient Actions.
			/// </summary>
			private void addPropsTask() {
				switch (type) {
					case olType.Contact: case olType.Mail: case olType.Post: case olType.Task: {
						break;
					}
					default: {
						return;
					}
				}
				if (type == olType.Task) {
					addProp("TeamTask");  // Specific to Task
				} else {
					addProp("TaskCompletedDate");  // not Task
					addProp("TaskDueDate");  // not Task
					addProp("TaskStartDate");  // not Task
					addProp("TaskSubject");  // not Task
				}
				addProp("ToDoTaskOrdinal");  // Contact, Task, Mail
			}
		}

		/// <summary>
		/// Handles an Outlook drag in one of two ways, both driven by the selection in Outlook's
		/// active explorer rather than by the dragged data. With the message-list formats, the text
		/// table is parsed and each selected item is saved to a fresh .msg path and reported with
		/// its properties plus its text row. With a file group descriptor instead, the listed names
		/// are attachment names, and each attachment of the selected items whose name is listed is
		/// saved and reported as a file.
		/// </summary>
		private void ComOutlookDrop(DragEventArgs e) {
			if (!e.Data.GetDataPresent("RenPrivateItem")) {
				return;
			}
			ArrayList files = null;
			IList<IDictionary<string, string>> texts = null;

			if (e.Data.GetDataPresent("RenPrivateSourceFolder") ||
				e.Data.GetDataPresent("RenPrivateLatestMessages") ||
				e.Data.GetDataPresent("RenPrivateMessages")
			) {
				texts = ComOutlookDropText(e);
			} else if (e.Data.GetDataPresent("FileGroupDescriptor")) {
				files = ComOutlookDropFiles(e);
			}

			// Nothing is reported when no Outlook instance is running.
			object olApp = ComOutlook();
			if (olApp == null) {
				return;
			}

			try {
				// A missing explorer or selection makes the chain return null; the Count cast then
				// throws and the outer catch logs it. Otherwise the bar's maximum becomes the
				// number of selected items.
				object selection = ComProp(ComCall(olApp, "ActiveExplorer"), "Selection");
				progressBar1.Maximum = (int)ComProp(selection, "Count");
				IEnumerator ien = (IEnumerator)ComCall(selection, "GetEnumerator");
				int textn = 0;
				while (ien.MoveNext()) {
					object olItem = null;
					IEnumerable atts = null;
					try {
						olItem = ien.Current;
						ComOutlookItem itm = new ComOutlookItem(olItem);

						// Text rows pair with selected items by position, the n-th row with the
						// n-th item, and item properties win over row values with the same key.
						if (files == null) { // Outlook => Windows

							string file = getDropPath(".msg");
							ComCall(olItem, "SaveAs", new object[] { file, 3 });
							if (texts != null && texts.Count > textn) {
								foreach (KeyValuePair<string, string> prop in texts[textn]) {
									if (!itm.props.ContainsKey(prop.Key)) {
										itm.props.Add(prop.Key, prop.Value);
									}
								}
								textn++;
							}
							// Mail items are typed OutlookMsgItem, others Outlook plus the enum
							// name, such as OutlookTaskItem or Outlook_UnhandledItem.
							string mtype = (itm.type == ComOutlookItem.olType.Mail
								? "Msg" : itm.type.ToString()
							);
							addDropFile(file, itm.props, "Outlook" + mtype + "Item");

						} else { // EML => DirectReadAccess

							// Notes are skipped. Each attachment raises the bar's maximum, and a
							// name must equal a listed name exactly, case included; each match is
							// saved to a fresh stamped path keeping the attachment's extension.
							if (itm.type != ComOutlookItem.olType.Note) {
								atts = (IEnumerable)ComProp(olItem, "Attachments");
								if (atts != null) {
									progressBar1.Maximum += (int)ComProp(atts, "Count");
									IDictionary<string, string> attsProps
										= new Dictionary<string, string>();
									foreach (object outAttach in atts) {
										try {
											string attn = ComProp(outAttach,
												"FileName").ToString();
											if (files.Contains(attn)) {  // matches
												// attsProps is reused for each match; clearing it
												// works because addDropFile has already printed the
												// previous values.
												attsProps.Clear();
												attsProps.Add("AttachmentName", attn);
												string fpath = getDropPath(attn);
												ComCall(outAttach,
													"SaveAsFile", new object[] { fpath });
												addDropFile(fpath, attsProps, "file");
											}
										} catch (Exception ex) {
											err(ex);
										} finally {
											Marshal.ReleaseComObject(outAttach);
										}
									}
								}
							}
						}
					} catch (Exception ex) {
						err(ex);
					} finally {
						// Each item and its attachment collection are released whatever happened,
						// and a failing item does not stop the rest of the selection.
						if (atts != null) {
							Marshal.ReleaseComObject(atts);
							atts = null;
						}
						if (olItem != null) {
							Marshal.ReleaseComObject(olItem);
							olItem = null;
						}
					}
				}
			} catch (Exception ex) {
				err(ex);
			} finally {
				// The Outlook application reference is released once the selection is done or the
				// loop has failed.
				Marshal.ReleaseComObject(olApp);
				olApp = null;
			}
		}

		/// <summary>
		/// Pulls file names out of the FileGroupDescriptor bytes. The whole buffer is dumped to
		/// standard error byte by byte, and the 32-bit number at its start is logged as the count
		/// but does not bound the loop. Names are read from offset 76 and then every 332 bytes, so
		/// the second starts at 408; each is at most 260 bytes, ends at the first zero byte, and
		/// maps each byte to the char with the same code. Empty names are left out.
		/// </summary>
		private ArrayList ComOutlookDropFiles(DragEventArgs e) {
			MemoryStream ms = (MemoryStream)e.Data.GetData("FileGroupDescriptor");

			Console.Error.WriteLine("bytes: ");
			byte[] bytes = ms.ToArray();
			for (int b = 0; b < bytes.Length; b++) {
				Console.Error.Write(b.ToString() + "=" + ((char)bytes[b]).ToString() + "\t");
			}
			Console.Error.Write("\n");
			Console.Error.WriteLine("count: " + BitConverter.ToUInt32(bytes, 0).ToString());

			var filenames = new ArrayList();
			for (int i = 76; i < bytes.Length; i = i + 332) {
				string fn = "";
				for (int j = 0; j < 260; j++) {
					if (bytes[i + j] == 0)
						break;
					fn = fn + ((char)bytes[i + j]).ToString();
				}
				if (fn != "")
					filenames.Add(fn);
			}
			foreach (var filename in filenames) {
				Console.Error.WriteLine("al: " + filename);
			}
			return filenames;
		}

		/// <summary>
		/// Turns the dragged Outlook text into one dictionary per row. The first line, split on
		/// tabs, gives column names; each later line is split the same way and paired column by
		/// column up to the shorter of the two, after Trim strips carriage returns and surrounding
		/// spaces. Columns with empty names are skipped and rows that pair nothing are dropped, so
		/// header "From\tSubject" with row "A\tB" gives From: A and Subject: B. No text, or a
		/// single line, gives an empty list.
		/// </summary>
		private IList<IDictionary<string, string>> ComOutlookDropText(DragEventArgs e) {
			IList<IDictionary<string, string>> list
				= new List<IDictionary<string, string>>();

			string olText = string.Empty;
			// The first text format present is used, tried in the order string, text, Unicode
			// text.
			if (e.Data.GetDataPresent(DataFormats.StringFormat)) {
				olText = (string)e.Data.GetData(DataFormats.StringFormat);
			} else if (e.Data.GetDataPresent(DataFormats.Text)) {
				olText = (string)e.Data.GetData(DataFormats.Text);
			} else if (e.Data.GetDataPresent(DataFormats.UnicodeText)) {
				olText = (string)e.Data.GetData(DataFormats.UnicodeText);
			}
			if (olText != string.Empty) {
				string[] olList = olText.Split(new char[] { '\n' });
				if (olList.Length > 1) {
					string[] attributes = olList[0].Trim().Split(new char[] { '\t' });
					for (int i = 1; i < olList.Length; i++) {
						IDictionary<string, string> dict
							= new Dictionary<string, string>();
						string[] values = olList[i].Trim().Split(new char[] { '\t' });
						for (int j = 0; j < Math.Min(values.Length, attributes.Length); j++) {
							if (attributes[j] != "") {
								dict.Add(attributes[j], values[j]);
							}
						}
						if (dict.Count > 0) {
							list.Add(dict);
						}
					}
				}
			}
			return list;
		}
		#endregion
	}
}
