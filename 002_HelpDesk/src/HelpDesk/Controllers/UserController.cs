/*
 * Handles user accounts: viewing users, editing one's own profile, self-registration, login and
 * logout, lost-password mail, admin editing, new users created from tech screens, and login by
 * hashed parameters. Most actions hand storage to UserUtils or a model class, then rebuild the
 * edit model from the database before showing a view. Access is layered: a class-level attribute
 * with AllowAnonymous exceptions, AdminsOnly and TechsOnly attributes, and explicit checks that
 * throw 403. The login paths share a brute-force counter. IsBruteForce gates the attempt,
 * LogInvalidLoginAttempt records each failure and ResetBruteForceCounter clears the counter on
 * success.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using HelpDesk.Models;
using HelpDesk.BusinessLayer;
using NorviNix;
using HelpDesk.Resources;
using System.Data.SqlClient;
using Dapper;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace HelpDesk.Controllers
{
	[AuthorizeWithExceptions]
	public class UserController : BaseController
	{
		/// <summary>
		/// Returns a user's details as JSON. Non-techs may only ask for their own id, and recent
		/// tickets are attached only when the caller is a tech.
		/// </summary>
		public ActionResult UserInfoJson(int userId)
		{
			// The permission check runs before the query, so a non-tech asking for someone else's
			// id gets 403 without any database access.
			if (!UserUtils.IsCurrentUserTech() && userId != UserUtils.CurrentUserID) throw new HttpException(403, "Forbidden");
			UserInfo info;
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// The left outer join keeps users without a company, whose CompanyName and
				// CompanyID then come back null. The filter is on UserID, so FirstOrDefault takes
				// the single matching row.
				info = conn.Query<UserInfo>(
					@"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.Email,
						hdUsers.Phone, hdUsers.UserAgent, hdUsers.IPAddress, hdUsers.HostName, hdUsers.Notes, hdUsers.Location, 
						hdCompanies.Name as CompanyName, hdCompanies.CompanyID, CRMID
					FROM hdUsers LEFT OUTER JOIN
					hdCompanies ON hdUsers.CompanyID = hdCompanies.CompanyID
					WHERE UserID=@id",
					new { id = userId }).FirstOrDefault();

				// The avatar URL is built from the id and the email just loaded, so it has to
				// follow the query.
				info.AvatarURL = UserUtils.GetAvatarUrl(userId, info.Email);

				// Ordering by IssueID descending treats the highest ids as newest. A user with
				// tickets 3, 8 and 12 gets all three, and one with seven tickets gets only the top
				// five ids.
				if (UserUtils.IsCurrentUserTech())
				{
					//fill recent tickets
					info.RecentTickets = conn.Query<TicketBasicInfo>(
					"SELECT TOP 5 IssueID as TicketID, Subject, IssueDate FROM hdIssues WHERE UserID = @id ORDER BY IssueID desc",
					new { id = userId }).ToList();
				}
			}
			// Under ASP.NET MVC's default JsonRequestBehavior this result is refused for GET
			// requests, so callers reach it by POST.
			return Json(info);
		}

		/// <summary>
		/// Show User info popup info (for techs only)
		/// </summary>
		[AllowAnonymous]
		public ActionResult View(int id)
		{
			// ViewedUser is null when no user has this id, and that case is answered with plain
			// text instead of the view.
			var model = new ViewUserModel(id);

			if (model.ViewedUser == null) return Content("User not found");

			return View(model);
		}

		//user profile for email usersView
		public ActionResult Profile()
		{
			// The profile reuses the Edit view, and the id comes from the session, not from the
			// request.
			return View("Edit", EditUserModel.CreateModel(UserUtils.CurrentUserID));
		}

		[HttpPost]
		public ActionResult Profile(EditUserModel model, int? fromCompanyId, string llLang, string fromCompanyId_companyname)
		{
			// Overwriting the posted UserID keeps a profile post from editing any account but the
			// caller's own.
			model.UserID = UserUtils.CurrentUserID;//just in case
			// The company picker posts either an id or a typed name. With no id and a name such as
			// "Acme", a company is created and its new id is used.
			if (fromCompanyId == null && !string.IsNullOrWhiteSpace(fromCompanyId_companyname))//user has created a new company right in the user profile form
			{
				//create a new company and set the field
				fromCompanyId = UserUtils.CreateCompany(Instance.CurrentInstanceID, fromCompanyId_companyname);
			}
			//set company and language
			model.CompanyId = fromCompanyId;
			model.Lang = llLang;

			// The stored user name is read before saving so a rename can be detected. The
			// comparison is case-sensitive.
			string oldUserName = UserUtils.GetUserNameById(model.UserID);
			bool queryLoginAgain = oldUserName != model.Username;

			if (ModelState.IsValid)
			{
				try
				{
					// Only non-admin fields are written here, so a profile post cannot change
					// admin-only settings.
					model.SaveToDbExceptAdminFields();
					//fix persistent login issue if updated user name
					if (queryLoginAgain && !ADUtils.IsWindowsAuthentication())
					{
						// The forms cookie is reissued under the new user name after a rename.
						// Under Windows authentication the identity comes from the domain login,
						// so this step is skipped.
						FormsAuthentication.SignOut();
						LoginUtils.FormsAuthLogin(model.Username, true, System.Web.HttpContext.Current);
					}
				}
				catch (UserUtils.EmailAlreadyTakenException)
				{
					// A duplicate email becomes a form error instead of an unhandled exception.
					ModelState.AddModelError(string.Empty, "Email already taken");
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError(string.Empty, ex.Message);
				}
			}
			// The model is reloaded from the database whether or not the save succeeded, so the
			// view shows stored values and not posted ones. Errors already in ModelState still
			// display.
			model = EditUserModel.CreateModel(UserUtils.CurrentUserID);
			return View("Edit", model);

		}

		#region Register, Login, Logout

		[AllowAnonymous]
		public ActionResult Register()
		{
			// The registration form exists only while the setting is on; otherwise the response is
			// empty.
			if (Settings.AllowUserRegistration)//self-register enabled
			{
				return View(new RegisterUserModel());
			}
			else
			{
				return new EmptyResult();//go to 404 page
			}
		}

		[AllowAnonymous]
		[HttpPost]
		public ActionResult Register(RegisterUserModel model, string llLang, string fromCompanyId_companyname)
		{
			// The setting is checked again on POST, so posting straight to this action cannot
			// bypass it.
			if (!Settings.AllowUserRegistration) return new EmptyResult();//self-register disabled, as on the form

			model.Lang = llLang;

			if (ModelState.IsValid)
			{
				//captcha check
				if (Session["CaptchaImageText"] == null || model.Captcha.ToLower() != (Session["CaptchaImageText"] as string).ToLower())
				{
					// The captcha is compared case-insensitively with the session text. On a miss
					// a new 6-character code replaces it, so each guess faces a fresh code.
					ModelState.AddModelError(string.Empty, "Wrong captcha");
					Session["CaptchaImageText"] = CryptoUtils.GenerateRandomCode(6);//change to prevent brute-force attack
					return View(model);
				}
				// Password confirmation is checked only after the captcha passes.
				if (model.Password != model.PasswordConfirm)
				{
					ModelState.AddModelError(string.Empty, "Passwords do not match");
					return View(model);
				}

				try
				{
					// Self-registered users always get a welcome email and no company id. Only a
					// typed company name, or an empty string, is passed on.
					UserUtils.AddNewUser(
						model.Username,
						model.Password,
						model.Email, 
						model.FirstName,
						model.LastName,
						model.Phone,
						model.Location,
						model.Lang,
						Instance.CurrentInstanceID,
						sendWelcomeEmail: true, 
						companyId: null,			
						userCompanyname: fromCompanyId_companyname ?? "");
						
					//loging here
					LoginUtils.FormsAuthLogin(model.Username, true, System.Web.HttpContext.Current);
				}
				catch (ArgumentException ex)
				{
					// Validation messages from AddNewUser are shown, and because this throws
					// before the login call, no one is signed in.
					ModelState.AddModelError(string.Empty, ex.Message);
					return View(model);
				}

				// After registering, the new user is already signed in and goes straight to the
				// new-ticket form.
				return Redirect(VirtualPathUtility.ToAbsolute("~/Tickets/New"));
			}
			return View(model);
		}

		public ActionResult Logout()
		{
			UserUtils.Logout();
			return RedirectToAction("Index", "Tickets");
		}
		#endregion

		#region Forgotten password

		[AllowAnonymous]
		public ActionResult LostPassword()
		{
			return View(new LostPasswordModel());
		}

		[HttpPost]
		[AllowAnonymous]
		public ActionResult LostPassword(LostPasswordModel model)
		{
			if (ModelState.IsValid)
			{
				// The absolute login URL is passed so the reset email can link to it. ResetPsw
				// returns false when no account matches the email.
				bool emailSentSuccessfully = model.ResetPsw(WebHelpers.AbsoluteAction(Url, "Login", "User"));
				if (!emailSentSuccessfully)
				{
					ModelState.AddModelError(string.Empty, "Email not found");
				}
				else
				{
					// The success text goes through ModelState so the view's error summary
					// displays it.
					ModelState.AddModelError(string.Empty, "Success. An email has been sent. Check your inbox after a while.");
				}
			}
			return View(model);
		}
		#endregion

		#region User Login
		[AllowAnonymous]
		public ActionResult Login()
		{
			return View(new LoginUserModel());
		}

		[AllowAnonymous]
		[HttpPost]
		public ActionResult Login(LoginUserModel model)
		{
			if (ModelState.IsValid)
			{
				// An expired instance gets an empty response before any credentials are checked.
				if (Instance.IsCurrentInstanceExpired()) return new EmptyResult();

				//brute-force check
				if (LoginUtils.IsBruteForce(System.Web.HttpContext.Current))
				{
					// Once the brute-force limit is reached, even a correct password is not
					// checked, so the counter cannot be reset by guessing right.
					return new EmptyResult();
				}

				UserInfo loggedUser;
				// ValidateLogin fills loggedUser only on success. Its id and user name then feed
				// the session and the forms cookie.
				bool result = (model.ValidateLogin(out loggedUser));
				if (result)
				{
					// The counter is reset before sign-in, so earlier failures do not count
					// against later logins.
					LoginUtils.ResetBruteForceCounter(System.Web.HttpContext.Current);
					UserUtils.CurrentUserID = loggedUser.UserID;
					LoginUtils.FormsAuthLoginAndRedirectToReturnUrl(loggedUser.Username, model.RememberMe, System.Web.HttpContext.Current, Url.Action("Index", "Tickets"));
					return new ContentResult { Content = "ok", ContentType = "text/html" }; //in case of AD authentication
				}
				else
				{	//log login attempt for brute-force
					// Each failed attempt is recorded so repeated failures trip IsBruteForce on
					// later requests.
					LoginUtils.LogInvalidLoginAttempt(System.Web.HttpContext.Current);

					//add the error
					ModelState.AddModelError("", LangStrings.LoginError);
					return View(model);
				}
			}
			return View(model);
		}
		#endregion

		#region Technician's method

		//shows the "edit user form" for users and technicians
		[AdminsOnly]
		public ActionResult Edit(int id)
		{
			// CreateModel returns null for an unknown id.
			var model = EditUserModel.CreateModel(id);

			if (model == null) return Content("User not found");

			return View(model);
		}

		[HttpPost]
		[ValidateInput(false)]
		[AdminsOnly]
		public ActionResult Edit(int id, EditUserModel model, int? fromCompanyId, string llLang, string fromCompanyId_companyname, string role)
		{
			// The route id overrides any posted UserID.
			model.UserID = id;
			if (fromCompanyId == null && !string.IsNullOrWhiteSpace(fromCompanyId_companyname))
			{
				//create a new company and set the field
				fromCompanyId = UserUtils.CreateCompany(Instance.CurrentInstanceID, fromCompanyId_companyname);
			}
			model.CompanyId = fromCompanyId;
			model.Lang = llLang;//set lang
			// The role string maps to flags. For example, "tech" given to a current non-tech
			// grants all category permissions, "admin" given to a current tech removes them and
			// clears IsManager, and "user" keeps IsManager as posted.
			model.IsAdmin = role == "admin";

			//delete tech category permissions if he is just a user and not tech
			if (role != "tech" && UserUtils.IsTech(model.UserID))
			{
				// These permission changes are written at once, before validation and SaveToDb, so
				// they persist even when the save below fails.
				UserUtils.DelAllCategoryPermissionsFromUser(model.UserID);
			}
			//since 6.0. add-remove tech category permissions
			if (role == "tech" && !UserUtils.IsTech(model.UserID))
			{
				UserUtils.AddAllCategoryPermissionsToUser(model.UserID);
			}

			//remove manager permissions if he's not a regular user
			if (role != "user")
			{
				// The manager flag survives only for the "user" role.
				model.IsManager = false;
			}
			//save stuff
			if (ModelState.IsValid)
			{
				try
				{
					// SaveToDb writes every field, including admin fields, unlike the profile
					// save.
					model.SaveToDb();
				}
				catch (UserUtils.EmailAlreadyTakenException)
				{
					ModelState.AddModelError(string.Empty, "Email already taken");
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError(string.Empty, ex.Message);
				}
			}

			model = EditUserModel.CreateModel(id);
			return View(model);
		}

		[AdminsOnly]
		[HttpPost]
		public ActionResult Delete(int id)
		{
			// The result is script run by the calling page. It either moves to the admin user list
			// or shows an alert.
			if(UserUtils.DeleteUser(id))
			{
				return JavaScript("window.location='" + VirtualPathUtility.ToAbsolute("~/Admin/Users") + "';");
			}
			else
			{
				return JavaScript("alert('Error deleting user');");
			}
		}

		[AdminsOnly]
		[HttpPost]
        public ActionResult Disable(int id)
        {
            // Redirecting to Edit after the POST shows the new state and keeps a refresh from
            // repeating the action.
            UserUtils.Disable(id);
            return RedirectToAction("Edit", new { id });
        }

		[AdminsOnly]
		[HttpPost]
		public ActionResult Enable(int id)
		{
			UserUtils.Enable(id);
			return RedirectToAction("Edit", new { id });
		}

		[AdminsOnly]
		public ActionResult AdSync(int id)
		{
			// User data is pulled from Active Directory by user name. When the lookup returns
			// false nothing is updated, but the view still reports the sync.
			string userName = UserUtils.GetUserNameById(id);

			string firstName = "";
			string lastName = "";
			string email = "";
			string location = "";
			string phone = "";
			string title = "";
			string company = "";
			string department = "";
			byte[] avatar = null;

			if (NorviNix.ADUtils.GetUserPropertiesFromAD(userName, out firstName, out lastName, out email, out location, out phone, out title, out company, out avatar, out department))
			{
				// Fields that Active Directory does not supply are passed as null or empty. The AD
				// company name goes through CreateCompany, whose returned id is stored.
				UserUtils.UpdateUser(
					id,
					userName,
					firstName,
					lastName,
					email,
					null,
					location,
					phone,
					"",
					null, 
					UserUtils.CreateCompany(Instance.CurrentInstanceID, company), 
					department, 
					null, 
					null,
					null,//language
					null);//organizational_id

				//save avatar
				if (avatar != null)
				{
					// The avatar is stored only when the directory returned one.
					UserUtils.SaveAvatarImageToDB(id, avatar);
				}
			}

			ViewBag.AdSynced = true;

			return View("Edit", EditUserModel.CreateModel(id));
		}

		//AD user avatar
		public ActionResult DBAvatar(int id, string email)
		{
			// Stored bytes are served as JPEG. A missing or empty image falls back to a 32-pixel
			// Gravatar for the email.
			var file = UserUtils.GetAvatarImageFromDB(id);
			 if(file != null && file.Length > 0)  
				return File(file, "image/jpeg"); 
			 else
			 {
				 return Redirect(StringUtils.GetGravatarUrl(email, 32));
			 }
		}

		[AdminsOnly]
		public ActionResult ChangePassword(int id, string password, string passwordConfirm)
		{
			// The password changes only when both entries match and are not empty. A mismatch
			// reloads the form without the PswChanged flag.
			if (password == passwordConfirm && password != "")	//change user password
			{
				UserHelpers.UpdatePassword(id, password);//and finally - change the password
				ViewBag.PswChanged = true;
			}

			return View("Edit", EditUserModel.CreateModel(id));
		}

		// This method deletes a category-level permissions for a technician user
		public ActionResult DelCategoryPermission(int id, int categoryId)
		{
			// These permission actions check for an admin explicitly and throw 403 otherwise.
			if(!UserUtils.IsCurrentUserAdmin()) throw new HttpException(403, "Forbidden");
			UserUtils.DelCategoryPermission(id, categoryId);
			return RedirectToAction("Edit", new { id });
		}

		// This method adds a category-level permissions for a technician user
		public ActionResult AddCategoryPermission(int id, int categoryId)
		{
			if(!UserUtils.IsCurrentUserAdmin()) throw new HttpException(403, "Forbidden");

			UserUtils.AddCategoryPermission(id, categoryId);
			return RedirectToAction("Edit", new { id });
		}

		public ActionResult DelAllCategoryPermissions(int id)
		{
			if(!UserUtils.IsCurrentUserAdmin()) throw new HttpException(403, "Forbidden");

			UserUtils.DelAllCategoryPermissionsFromUser(id);
			return RedirectToAction("Edit", new { id });
		}

		public ActionResult AddAllCategoryPermissions(int id)
		{
			if(!UserUtils.IsCurrentUserAdmin()) throw new HttpException(403, "Forbidden");

			UserUtils.AddAllCategoryPermissionsToUser(id);
			return RedirectToAction("Edit", new { id });
		}

		//*************** New User form ***************//
		[HttpGet]
		public ActionResult New(int? viewIssue, int? newIssue)
		{
			// The ticket ids ride along in ViewBag so the form's POST knows where to return.
			ViewBag.ViewIssue = viewIssue;
			ViewBag.NewIssue = newIssue;
			return View();
		}

		[HttpPost]
		[TechsOnly]
		public ActionResult New(NewUserModel model, int? viewIssue, int? newIssue, int? fromCompanyId, string fromCompanyId_companyname)
		{
			if (fromCompanyId == null && !string.IsNullOrWhiteSpace(fromCompanyId_companyname))
			{
				//create a new company and set the field
				fromCompanyId = UserUtils.CreateCompany(Instance.CurrentInstanceID, fromCompanyId_companyname);
			}
			model.CompanyId = fromCompanyId;

			// A password is required only under forms authentication, since Windows authentication
			// uses the domain login.
			if (!ADUtils.IsWindowsAuthentication())//no password for AD-auth form
			{
				if (string.IsNullOrEmpty(model.Password))
				{
					ModelState.AddModelError("Password", "Password is required!");
				}
			}
			if(ModelState.IsValid)
			{
				int userId = 0;
				try
				{
					// AddNewUser returns the new id. Phone, location and language are left empty
					// here.
					userId = UserUtils.AddNewUser(
							model.Username,
							model.Password,
							model.Email,
							model.FirstName,
							model.LastName,
							"",
							"",
							"",
							Instance.CurrentInstanceID,
							sendWelcomeEmail: model.SendWelcomeEmail,
							companyId: model.CompanyId,
							userCompanyname: "",
							isAdmin: model.IsAdmin);
				}
				catch (ArgumentException ex)
				{
					ModelState.AddModelError(string.Empty, ex.Message);
					return View(model);
				}

				// Redirect order: newIssue 1 opens a new ticket owned by the user; else a
				// viewIssue id subscribes the user to that ticket and returns to it; otherwise the
				// user's edit page opens.
				if (newIssue == 1 && newIssue != null) return RedirectToAction("New", "Tickets", new { ownerId = userId });
				if (viewIssue != null)
				{
					//add user as ticket subscriber
					TicketSubscribers.AddSubscriber(viewIssue.Value, userId);
					return RedirectToAction("ViewTicket", "Ticket", new { id = viewIssue.Value });
				}
				return RedirectToAction("Edit", new { id = userId });
			}
			return View(model);
		}
		//*************** New User form ***************//

		#region Auto login

		[AllowAnonymous]
		public ActionResult AutoLogin(string username, string pswHash, string email, string userHash, string new_ticket, string ReturnUrl)
		{
			//brute-force check
			if (LoginUtils.IsBruteForce(System.Web.HttpContext.Current, userWide:true))
			{
				// The user-wide counter is used here, so limits apply across the whole user and
				// not only one client.
				return Content("Invalid attempt");
			}


			//determine redirect url after login
			string url;
			// The target is chosen first: new ticket, then ReturnUrl, then the ticket list.
			if (new_ticket != null)
			{
				//app wants to create a new ticket. Build absolute URL please
				url = VirtualPathUtility.ToAbsolute("~/Tickets/New");
			}
			else if (ReturnUrl != null)
			{
				url = ReturnUrl;

				//try url-decode once(in case called from SalesForce with an encoded url)
				if (!string.IsNullOrEmpty(url) && !url.Contains("/") && url.Contains("%"))
				{
					// A value with no slash but containing % is decoded once. For example,
					// "%2FTickets%2F5" becomes "/Tickets/5".
					url = HttpUtility.UrlDecode(url);
				}			
				// Any URL that is not local is replaced by the ticket list.
				if (!Url.IsLocalUrl(url)) url = Url.Action("Index", "Tickets");//no leaving the site
			}
			else
			{
				url = Url.Action("Index", "Tickets");
			}

			//1. check if all parameters are passed, otherwise shown empty page
			if (username == null || (pswHash == null && (email == null || userHash == null)))
			{
				// A valid call needs a username plus either pswHash or both email and userHash.
				LoginUtils.LogInvalidLoginAttempt(System.Web.HttpContext.Current, userWide: true);//logint attempts, to prevent brute force
				return Content("Invalid parameters passed. Wait 5 minutes ang try again");
			}

			//normal login with plain password
			if (pswHash != null)
			{
				int userId;
				string password;
				string errorMessage = "";
				if (UserUtils.GetUserIdAndPswByUsername(username, Instance.CurrentInstanceID, out userId, out password))
				{
					// pswHash matches if it equals the MD5 of the stored password or the stored
					// value itself, with both comparisons case-insensitive.
					if (CryptoUtils.MD5Hash(password).ToLower() == pswHash.ToLower() || password.ToLower() == pswHash.ToLower())
					{
						UserUtils.CurrentUserID = userId;
						LoginUtils.ResetBruteForceCounter(System.Web.HttpContext.Current, userWide: true);
						LoginUtils.FormsAuthLogin(username, false, System.Web.HttpContext.Current);
						return Redirect(url);
					}
					errorMessage = "Invalid parameters passed. Wait 5 minutes and try again.";
				}
				else
				{
					// The same message is returned whether or not the user exists.
					errorMessage = "Invalid parameters passed. Wait 5 minutes and try again.";
				}

				LoginUtils.LogInvalidLoginAttempt(System.Web.HttpContext.Current, userWide:true);
				return Content(errorMessage);

			}

			//automatic login. User got here from another application. Does not require user password
			if (email != null && userHash != null)
			{
				// Hash login is refused outright when no shared secret is configured.
				if (string.IsNullOrEmpty(Settings.AutoLoginSharedSecret)) return Content("No shared key configured in the application settings.");

				// The expected hash is the MD5 of username, email and secret concatenated in that
				// order. The caller must use the same order, and the hex text is compared
				// case-insensitively.
				string hash = CryptoUtils.MD5Hash(username + email + Settings.AutoLoginSharedSecret);
				if (userHash.ToLower() != hash.ToLower())//wrong hash! No login for you
				{
					LoginUtils.LogInvalidLoginAttempt(System.Web.HttpContext.Current, userWide: true);//log attempts, to prevent brute-force
					return Content("Invalid parameters passed. Wait 5 minutes and try again.");
				}
				
				//get extra info for registration, inf the user is not registered
				//QueryString is for legacy, svnot worth adding two methods just because of this hack
				string firstName = Request.QueryString["FirstName"] ?? "";
				// These query-string values are used only if the account has to be created.
				string lastName = Request.QueryString["LastName"] ?? "";
				string userCompanyname = Request.QueryString["CompanyName"] ?? "";

				// An id of 0 means no user with this name exists in the current instance.
				int userId = UserHelpers.GetUserIDByUsername(username, Instance.CurrentInstanceID);

				//if no user found - create an account
				if (userId == 0)
				{
					// Auto-created users get an empty password and no welcome email. Their company
					// is set afterwards from the passed company name.
					userId = UserUtils.AddNewUser(
						username,
						"",
						email,
						firstName,
						lastName,
						"",
						"",
						"",
						Instance.CurrentInstanceID,
						sendWelcomeEmail: false,//since 5.5 we do NOT send welcome emails for auto users
						companyId: null,
						userCompanyname: "");

					//set the customer company (according to the query string parameters passed from the app)
					UserUtils.UpdateUserCompanyByCompanyName(Instance.CurrentInstanceID, userId, userCompanyname);
				}

				// The session id is set before the cookie is issued, the same order as in the
				// password path.
				UserUtils.CurrentUserID = userId;
				LoginUtils.ResetBruteForceCounter(System.Web.HttpContext.Current, userWide: true);
				LoginUtils.FormsAuthLogin(username, false, System.Web.HttpContext.Current);
				return Redirect(url);
			}

			return Content("");
			
		}
		#endregion

		//Notes from popup, user notes for tech
		[HttpPost]
		[ValidateInput(false)]
		public void SaveNotesFromPopup(int userId, string notes)
		{
			// Non-techs are ignored silently, with no error returned.
			if (!UserUtils.IsCurrentUserTech()) return;
			UserUtils.SaveNotes(userId, notes);
		}

        public ActionResult Company(int id)
        {
			//enforce company permissions
			if (UserUtils.IsCurrentUserTech() || (UserUtils.CurrentUserInfo.CompanyId == id && Settings.GetCurrentInstanceSettingsObject().SameCompanyUserPermission))
			{
				// Techs see any company. Other users see only their own company, and only when the
				// instance setting allows it.
				var model = new ViewCompanyModel(id);
				return View(model);
			}
			

			//forbbiden
			ExceptionHandler.RenderErrorPage("Access denied", false);
			// After the error page is rendered, null is returned in place of a view.
			return null;
        }
	}
#endregion
}
