/*
 * Tests the web application over HTTP against the locally running site. Browser keeps cookies
 * across requests and remembers the last page's URL, status and decoded HTML. It builds ASP.NET
 * postbacks from that HTML. Tests prepare users and groups directly in the database through
 * TestData and sign in through Login.aspx. They then work the user account, password and access
 * control pages and check the returned HTML and the database.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Telravio.Tests
{
	/// <summary>
	/// The web application's jobs, driven over HTTP like a browser against the site that start.sh runs.
	/// </summary>
	public class WebTests
	{
		/// <summary>
		/// Each Go replaces Url, Html and Status, and Post and Find read the page that Go fetched
		/// last, so calls chain in the order pages are visited.
		/// </summary>
		class Browser
		{
			private CookieContainer cookies = new CookieContainer();
			public string Url;
			public string Html;
			public int Status;

			public Browser Go(string path, string form = null)
			{
				// Relative paths resolve against the site root; Post passes the full current URL,
				// which Uri keeps unchanged.
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri("http://127.0.0.1:8080/"), path));
				request.CookieContainer = cookies;
				if (form != null)
				{
					byte[] data = Encoding.UTF8.GetBytes(form);
					request.Method = "POST";
					request.ContentType = "application/x-www-form-urlencoded";
					request.GetRequestStream().Write(data, 0, data.Length);
				}
				HttpWebResponse response;
				try
				{
					// GetResponse throws WebException for error statuses such as 403. Its Response
					// still carries the page, so tests can check Status.
					response = (HttpWebResponse)request.GetResponse();
				}
				catch (WebException e)
				{
					response = (HttpWebResponse)e.Response;
				}
				using (response)
				{
					// ResponseUri is the address after any redirects, which is how tests see where
					// a sign-in led.
					Url = response.ResponseUri.ToString();
					Status = (int)response.StatusCode;
					// Decoding entities lets tests match plain text, such as the apostrophes in
					// the delete confirm call.
					Html = WebUtility.HtmlDecode(new StreamReader(response.GetResponseStream()).ReadToEnd());
				}
				return this;
			}

			/// <summary>
			/// Posts the form back with its hidden state, the event target and name, value pairs.
			/// </summary>
			public Browser Post(string target, params string[] fields)
			{
				// ASP.NET reads __EVENTTARGET to pick the control that posted back. An empty
				// target leaves that to a posted button name and value. A null target, as from a
				// failed Find, is sent as the text missing.
				StringBuilder form = new StringBuilder("__EVENTTARGET=" + Uri.EscapeDataString(target ?? "missing"));
				// Copies the page's __VIEWSTATE and __EVENTVALIDATION hidden fields, which the
				// server needs to accept the postback.
				foreach (Match m in Regex.Matches(Html, "name=\"(__VIEWSTATE|__EVENTVALIDATION)\" id=\"\\w+\" value=\"([^\"]*)\""))
					form.Append("&" + m.Groups[1].Value + "=" + Uri.EscapeDataString(m.Groups[2].Value));
				for (int i = 0; i < fields.Length; i += 2)
					form.Append("&" + Uri.EscapeDataString(fields[i] ?? "missing") + "=" + Uri.EscapeDataString(fields[i + 1]));
				return Go(Url, form.ToString());
			}

			/// <summary>
			/// In the first table row holding the text: the field whose name ends in what, the submit
			/// button labelled what, or the postback target of the link labelled what.
			/// </summary>
			public string Find(string row, string what)
			{
				string w = Regex.Escape(what);
				// Splitting on <tr gives one chunk per row plus the text before the first row, so
				// the row text and the match must fall in the same row.
				foreach (string tr in Html.Split(new string[] { "<tr" }, StringSplitOptions.None))
				{
					// Each of the three alternatives fills its own group: a name ending in what,
					// an input whose value is what, or a __doPostBack link whose text is what.
					// Joining the three groups yields whichever one matched.
					Match m = Regex.Match(tr, "name=\"([^\"]*" + w + ")\"|name=\"([^\"]*)\" value=\"" + w + "\"|__doPostBack\\('([^']*)',''\\)\"[^>]*>" + w + "<");
					// An empty row text matches every chunk, so Find("", x) takes the first match
					// on the page.
					if (tr.Contains(row) && m.Success)
						return m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value;
				}
				return null;
			}

			public Browser Click(string row, string link)
			{
				return Post(Find(row, link));
			}

			public Browser SignIn(string login, string password)
			{
				// The target is empty, so the posted LoginButton name and value raise its click.
				return Go("Login.aspx").Post("", "LoginTextBox", login, "PasswordTextBox", password, "LoginButton", "Sign in");
			}
		}

		/// <summary>
		/// Makes the users anew, with the password "pw" and the email address login@localhost.
		/// </summary>
		private static void NewUsers(params string[] logins)
		{
			foreach (string login in logins)
			{
				// Deletes the user together with its access control rows, so each test starts with
				// no privileges for that login.
				TestData.Sql("DELETE u, a FROM Users u LEFT JOIN AccessControl a ON a.UserID=u.ID WHERE u.Login={p0}", login);
				TestData.Sql("INSERT INTO Users (Login, Email, Password) VALUES ({p0}, {p1}, SHA2('pw', 256))", login, login + "@localhost");
			}
		}

		private static Browser Admin()
		{
			return new Browser().SignIn("admin", "admin");
		}

		[Fact]
		public void SignInChecksThePassword()
		{
			// Without a sign-in cookie, the site redirects to the login page.
			Assert.Contains("/Login.aspx", new Browser().Go("UserAccounts.aspx").Url);
			Browser b = new Browser().SignIn("admin", "wrong");
			Assert.Contains("Wrong login or password", b.Html);
			b.SignIn("admin", "admin");
			Assert.EndsWith("/UserAccounts.aspx", b.Url);
			Assert.Contains("<td>admin</td>", b.Html);
		}

		[Fact]
		public void UsersAreBrowsedByFirstLetterAndPage()
		{
			for (int i = 0; i < 12; i++)
				NewUsers("page" + i.ToString("00"));
			// With twelve P logins, page00 to page09 fill the first page and page 2 holds the
			// rest.
			Browser b = Admin().Click("", "P");
			Assert.Contains("<td>page09</td>", b.Html);
			Assert.DoesNotContain("<td>page10</td>", b.Html);
			b.Click("", "2");
			Assert.Contains("<td>page11</td>", b.Html);
			Assert.DoesNotContain("<td>page00</td>", b.Html);
		}

		[Fact]
		public void UsersAreAddedEditedAndDeleted()
		{
			TestData.Sql("DELETE FROM Users WHERE Login='eve'");
			Browser b = Admin().Click("", "Add new user");
			// a login that is taken fails, says so and keeps the row open for another try
			b.Post(b.Find("", "Save"), b.Find("", "LoginTextBox"), "admin");
			Assert.Contains("User creation failed.", b.Html);
			b.Post(b.Find("", "Save"), b.Find("", "LoginTextBox"), "eve", b.Find("", "FirstNameTextBox"), "Eve", b.Find("", "LastNameTextBox"), "Smith", b.Find("", "EmailTextBox"), "eve@localhost");
			// The last column reads No for a new user who is not an administrator.
			Assert.Contains("<td>eve</td><td>Eve Smith</td><td>eve@localhost</td><td>No</td>", b.Html);
			// ">eve<" matches the cell text, which picks eve's row.
			b.Click(">eve<", "Edit");
			b.Post(b.Find("", "Save"), b.Find("", "LoginTextBox"), "admin");
			Assert.Contains("User update failed.", b.Html);
			b.Post(b.Find("", "Save"), b.Find("", "LoginTextBox"), "eve", b.Find("", "FirstNameTextBox"), "Evelyn", b.Find("", "LastNameTextBox"), "Smith", b.Find("", "AdminCheckBox"), "on");
			Assert.Contains("<td>eve</td><td>Evelyn Smith</td><td>eve@localhost</td><td>Yes</td>", b.Html);
			Assert.Contains("confirm('Are you sure you want to delete this user?')", b.Html);
			b.Click(">eve<", "Delete");
			Assert.DoesNotContain(">eve<", b.Html);
			Assert.Null(TestData.Sql("SELECT ID FROM Users WHERE Login='eve'"));
		}

		[Fact]
		public void PasswordsAreSetGeneratedWithEmailAndRemoved()
		{
			NewUsers("rita");
			Browser b = Admin().Click("", "R");
			Action<string, string, bool> reset = delegate(string choice, string password, bool email)
			{
				b.Click(">rita<", "Reset password");
				// The radio group's name ends in $pw, which is how Find locates it. When email is
				// false, the checkbox name becomes x, so the real checkbox is not sent.
				b.Post("", b.Find(">rita<", "$pw"), choice, b.Find(">rita<", "SetPasswordTextBox"), password, b.Find(">rita<", "Change password"), "Change password",
					email ? b.Find(">rita<", "EmailPasswordCheckBox") : "x", "on");
			};
			Func<string> mailed = delegate
			{
				// Reads the password from the last mail to rita in the SMTP sink's log.
				MatchCollection mails = Regex.Matches(File.ReadAllText("/tmp/telravio-smtp.log"), "To: <rita@localhost>(?s:.*?)set to: ([^\\s']+)");
				return mails[mails.Count - 1].Groups[1].Value;
			};
			reset("SetPasswordRadioButton", "Gr\u00fcn-7", true);
			// The sink writes the mail's bytes escaped: the password must have gone out in UTF-8.
			Assert.Equal("Gr\\xc3\\xbcn-7", mailed());
			Assert.EndsWith("/UserAccounts.aspx", new Browser().SignIn("rita", "Gr\u00fcn-7").Url);
			reset("AutogeneratePasswordRadioButton", "", true);
			string generated = mailed();
			Assert.EndsWith("/UserAccounts.aspx", new Browser().SignIn("rita", generated).Url);
			// The generated password replaced the set one, so the old password no longer signs in.
			Assert.EndsWith("/Login.aspx", new Browser().SignIn("rita", "Gr\u00fcn-7").Url);
			reset("RemovePasswordRadioButton", "", false);
			// After removal, neither password signs in.
			Assert.EndsWith("/Login.aspx", new Browser().SignIn("rita", generated).Url);
		}

		[Fact]
		public void ColumnsFollowPrivilegesAndOnlyAdministratorsSetTheFlag()
		{
			NewUsers("vic", "val");
			Browser b = new Browser().SignIn("vic", "pw");
			Assert.DoesNotContain("Add new user", b.Html);
			Assert.DoesNotContain(">Edit<", b.Html);
			Assert.DoesNotContain("Reset password", b.Html);
			// After reloading, the AccessControl row given to vic shows Add new user and Edit but
			// still no Reset password.
			TestData.Sql("INSERT INTO AccessControl (UserID, GrantPriv) SELECT ID, 1 FROM Users WHERE Login='vic'");
			b.Go("UserAccounts.aspx").Click("", "V").Click(">val<", "Edit");
			Assert.Contains("Add new user", b.Html);
			Assert.DoesNotContain("Reset password", b.Html);
			b.Post(b.Find("", "Save"), b.Find("", "LoginTextBox"), "val", b.Find("", "AdminCheckBox"), "on");
			// vic posts the admin flag, yet the row still reads No; the empty name cell is because
			// val has no names.
			Assert.Contains("<td>val</td><td></td><td>val@localhost</td><td>No</td>", b.Html);
		}

		[Fact]
		public void AccessControlSetsPrivilegesOfUsersAndGroups()
		{
			NewUsers("cat", "cal");
			// Removes any earlier Clerks group with its access rows, so the group is made anew.
			TestData.Sql("DELETE g, a FROM UserGroups g LEFT JOIN AccessControl a ON a.GroupID=g.ID WHERE g.Title='Clerks'");
			TestData.Sql("INSERT INTO UserGroups (Title) VALUES ('Clerks')");
			TestData.Sql("INSERT INTO UserGroupMembers SELECT g.ID, u.ID FROM UserGroups g, Users u WHERE g.Title='Clerks' AND u.Login='cal'");
			// cal, a member of Clerks, is no administrator and gets 403.
			Assert.Equal(403, new Browser().SignIn("cal", "pw").Go("AccessControl.aspx").Status);
			Browser b = Admin().Go("AccessControl.aspx");
			b.Post("", "NameTextBox", "cat", "AddButton", "Add").Post("", "NameTextBox", "Clerks", "AddButton", "Add");
			// One postback selects cat and Clerks, allows Modify, denies Reset password and
			// presses Apply.
			b.Post("", b.Find(">cat<", "SelectCheckBox"), "on", b.Find(">Clerks<", "SelectCheckBox"), "on", b.Find(">Modify<", "allow"), "on", b.Find(">Reset password<", "deny"), "on", "ApplyButton", "Apply");
			Assert.Matches("usericon.gif\" /> <span[^>]*>cat</span></td><td><span[^>]*>Modify<br /></span></td><td><span[^>]*>Reset password<br />", b.Html);
			Assert.Matches("groupicon.gif\" /> <span[^>]*>Clerks</span></td><td><span[^>]*>Modify<br /></span></td><td><span[^>]*>Reset password<br />", b.Html);
			// cal has no entry of its own and gets Edit through the Clerks group; neither user
			// sees Reset password, because it is denied.
			foreach (string login in new string[] { "cat", "cal" })
			{
				b = new Browser().SignIn(login, "pw");
				Assert.Contains(">Edit<", b.Html);
				Assert.DoesNotContain("Reset password", b.Html);
			}
		}
	}
}
