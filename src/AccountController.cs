/*
 * Handles account work over HTTP: password login, self-registration with a welcome mail,
 * current-user lookup, paged listing and filtered search of users joined to their SGPersona
 * profile, deletion, per-user course listing, and refresh-token renewal and revocation. Login,
 * GetCurrentUser and RefreshToken each rebuild the caller's permission names from the user's
 * Identity roles and the RPTPermsRoles links, then hand them to CreateUserObject. CreateUserObject
 * saves a new refresh token row before it issues the access token, so every successful sign-in,
 * registration, current-user call or refresh adds one token row. Delete removes the profile,
 * photos and user inside one database transaction and deletes photo files from disk only after
 * that commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using API.Controllers.Base;
using Application.DTOs;
using Application.Interfaces;
using Application.Services;
using AutoMapper;
using Domain;
using Infrastructure.Fotos;
using LinqKit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Persistence;

namespace API.Controllers
{
	/// <summary>
	/// Routes resolve under api/account because the [controller] token drops the Controller suffix.
	/// ApiController returns 400 for an invalid model before any action runs, and binds complex
	/// parameters such as LoginDto from the body.
	/// </summary>
	[ApiController]
	[Route("api/[controller]")]
	public class AccountController : ControllerBase
	{
		#region Variables
		private readonly UserManager<AppUser> _userManager;
        private readonly SignInManager<AppUser> _signInManager;
        private readonly TokenService _tokenService;
        /// <summary>
        /// Used directly for the role join, the permission tables, profiles, photos, enrollments
        /// and refresh tokens.
        /// </summary>
        private readonly DataContext _context;
		private readonly IMailService _mailService;
		private readonly IWebHostEnvironment _env;
		/// <summary>
		/// Root folder of stored photo files, read once from FotosSettings. Delete appends
		/// "AppUserImages" and the user id to it.
		/// </summary>
		private readonly string _phisicalPath;
		# endregion


		#region Constructor
		/// <summary>
		/// All dependencies come from dependency injection. The settings object is read only for
		/// the photo path.
		/// </summary>
		public AccountController(
			UserManager<AppUser> userManager, 
			SignInManager<AppUser> signInManager, 
			TokenService tokenService,
			DataContext context,
			IMailService mailService,
			IWebHostEnvironment env,
			IOptions<FotosSettings> config
		)
        {
			_tokenService = tokenService;
			_userManager = userManager;
			_signInManager = signInManager;
			_context = context;
			_mailService = mailService;
			_env = env;
			_phisicalPath = config.Value.fisicalPath;
		}
		#region Inicio de Sesiòn
		[AllowAnonymous]
		[HttpPost("login")]
		public async Task<ActionResult<UserDto>> Login(LoginDto loginDto)
		{

			#region User List
			// Users are found by Email, not UserName. Fotos is included so CreateUserObject can
			// pick the main image. An unknown email returns the same 401 as a wrong password.
			var user = await _userManager.Users.Include(p => p.Fotos).FirstOrDefaultAsync(x => x.Email == loginDto.Email);
			if (user == null) return Unauthorized();
			#endregion
				
			#region ValidateUserPermisions
			List<string> permissionList = new List<string>();
			List<string> roleIdList = new List<string>();
			var isMaster = false;
			//Obtenemos todos los roles que corresponden a un usuario
			try
			{
				// Joins the user's IdentityUserRole rows to Roles, so the role entities come back
				// in a single query.
				var userRoles = await (from ur in _context.Set<IdentityUserRole<string>>()
												where ur.UserId == user.Id
												join r in _context.Roles on ur.RoleId equals r.Id
												select r)
								 .ToListAsync();

				if (userRoles is not null)
				{
					//Creamos una lista de roles   
					foreach (var role in userRoles)
					{
						roleIdList.Add(role.Id);
						
						
						// Compared in lower case, so "Master" and "MASTER" both mark the user as
						// master. A role with a null Name throws inside the try, and the empty
						// catch keeps whatever roles were collected before it.
						if (role.Name.ToLower() == "master")
						{
							isMaster = true;
						}
					}
				}
			}
			catch (Exception)
			{
			}



			if (isMaster)
			{
				// A master user gets every RPTPerms name, whatever RPTPermsRoles or Activo say.
				permissionList = await _context.RPTPerms.Select(x => x.Nombre).ToListAsync();
			}
			else
			{
				if (roleIdList is not null)
				{
					#region Foreach
					foreach (var role in roleIdList)
					{
						// Only active role-permission links count. Include loads RPTPerms so that
						// permission.RPTPerms.Nombre can be read below. One query runs per role.
						var RpPermissionForRole =
						_context.RPTPermsRoles.Where(x => x.RoleId == role)
						.Where(x => x.Activo == true)
						.Include(x => x.RPTPerms).ToList();

						foreach (var permission in RpPermissionForRole)
						{
							permissionList.Add(permission.RPTPerms.Nombre);
						}
					}
					#endregion
				}
			}

			// Removes names granted by more than one role. For example, roles granting
			// {"Ver","Editar"} and {"Ver"} give ["Ver","Editar"].
			permissionList = permissionList.Distinct().ToList();
			#endregion

			#region Login
			// lockoutOnFailure is false, so failed attempts do not count toward lockout.
			// Permissions were computed before this check, but they are returned only when the
			// password matches.
			var result = await _signInManager.CheckPasswordSignInAsync(user, loginDto.Password, false);
			if (result.Succeeded)
			{
				return await CreateUserObject(user, permissionList);
			}
			return Unauthorized();
			#endregion
		}
		#endregion

		#region News User
		//post: api/user/register
		[AllowAnonymous]
		[HttpPost("register")]
		public async Task<ActionResult<UserDto>> Register(RegisterDto registerDto)
		{
			// A new account has no roles assigned here, so it starts with an empty permission
			// list.
			List<string> permissionList = new List<string>();
			#region Validacion Email Register
			// A duplicate email adds a ModelState error under "Email". ValidationProblem turns
			// that into a 400 problem-details response, and nothing is created.
			if (await _userManager.Users.AnyAsync(x => x.Email == registerDto.Email))
			{
				ModelState.AddModelError("Email", "Email ya utilizado");
				return ValidationProblem();
			}
			#endregion

			#region Create Account
			// UserName is set to the email, and Login and GetCurrentUser look users up by email.
			// The timestamps use local server time.
			var user = new AppUser
			{
				DisplayName = registerDto.DisplayName,
				Email = registerDto.Email,
				UserName = registerDto.Email,
				CreatedAt = DateTime.Now,
				UpdatedAt = DateTime.Now,
			};
			#endregion

			#region Create New User
			// CreateAsync hashes the password and applies the Identity validators. On failure,
			// control falls through to the generic BadRequest below.
			var result = await _userManager.CreateAsync(user, registerDto.Password);
			if (result.Succeeded)
			{
				#region Generando Token Temporal para cambio de contraseña
				var token = await _userManager.GeneratePasswordResetTokenAsync(user);
				#endregion

				// The template is read from the Mailing folder under the content root on every
				// registration. A missing file throws after the user already exists. Replace
				// substitutes every [NAME] occurrence with the display name.
				var textfile = System.IO.File.ReadAllText(Path.Combine(_env.ContentRootPath + "/Mailing/" , "welcomeUser.htm"));
				var Message = textfile.Replace("[NAME]", registerDto.DisplayName);
				#region Email Send
				// Runs only after CreateAsync succeeded, so the account row is already stored when
				// the mail is sent.
				await _mailService.SendEmailAsync(user.Email, "Bienvenida", Message);
				#endregion

				return await CreateUserObject(user, permissionList);
			}
			#endregion

			// Returns a fixed message; the IdentityResult errors are not passed back to the
			// client.
			return BadRequest("Problema al crear registro de usuario");
		}
		#endregion

		#region Obtener Usuario Logeado
		[Authorize]
		[HttpGet]
		public async Task<ActionResult<UserDto>> GetCurrentUser()
		{
			#region User List
			// The email comes from the Email claim of the authenticated principal. If that claim
			// is absent, FindFirstValue yields null, no user matches, and the call returns 401.
			var user = await _userManager.Users.Include(p => p.Fotos).FirstOrDefaultAsync(x => x.Email == User.FindFirstValue(ClaimTypes.Email));
			if (user == null) return Unauthorized();
			#endregion

			#region ValidateUserPermisions
			List<string> permissionList = new List<string>();
			List<string> roleIdList = new List<string>();
			var isMaster = false;
			//Obtenemos todos los roles que corresponden a un usuario
			try
			{
				var userRoles = await (from ur in _context.Set<IdentityUserRole<string>>()
									   where ur.UserId == user.Id
									   join r in _context.Roles on ur.RoleId equals r.Id
									   select r)
								.ToListAsync();

				if (userRoles is not null)
				{
					//Creamos una lista de roles   
					foreach (var role in userRoles)
					{
						roleIdList.Add(role.Id);


						if (role.Name.ToLower() == "master")
						{
							isMaster = true;
						}
					}
				}
			}
			catch (Exception)
			{
			}



			if (isMaster)
			{
				permissionList = await _context.RPTPerms.Select(x => x.Nombre).ToListAsync();
			}
			else
			{
				if (roleIdList is not null)
				{
					#region Foreach
					foreach (var role in roleIdList)
					{
						var RpPermissionForRole =
						_context.RPTPermsRoles.Where(x => x.RoleId == role)
						.Where(x => x.Activo == true)
						.Include(x => x.RPTPerms).ToList();

						foreach (var permission in RpPermissionForRole)
						{
							permissionList.Add(permission.RPTPerms.Nombre);
						}
					}
					#endregion
				}
			}

			permissionList = permissionList.Distinct().ToList();
			#endregion

			// Each call also adds and returns a fresh refresh token through CreateUserObject.
			return await CreateUserObject(user, permissionList);
		}
		#endregion

		#region UserList
		/// <summary>
		/// The optional segments bind in route order: Page, Delegacion, Records. For example,
		/// List/2/5 gives Page 2, Delegacion 5 and the default Records 12.
		/// </summary>
		[Authorize]
		[HttpGet("List/{Page?}/{Delegacion?}/{Records?}")]
		public async Task<IActionResult> Get(int Page = 1, int Records = 12, int Delegacion = 0)
		{
			// The inner join drops users without an SGPersona row. Delegacion 0 turns the
			// delegation filter off. The whole joined set is loaded into memory before paging.
			var list = await (from users in _context.Users
							  join up in _context.SGPersona.Where(p => Delegacion == 0 || p.CATDelegacionId == Delegacion)
							  on users.Id equals up.AppUserId
							  orderby users.Id descending
							  select new
							  {
								  users.Id,
								  users.Email,
								  users.UserName,
								  users.DisplayName,
								  up.Nombre,
								  up.ApellidoPaterno,
								  up.ApellidoMaterno,
								  up.FechaNacimiento,
								  up.IdSexo,
								  up.RFC,
								  up.CURP,
								  up.IdEstadoCivil,
								  up.IdEscolaridad,
								  up.IdGradoEscolaridad,
								  up.HistoriaAcademica,
								  up.OrigenFormacion,
								  up.IdPais,
								  up.IdEntidadFederativa,
								  up.FichaCompleta,
								  up.CP,
								  up.Created,
								  up.CreatedBy,
								  up.LastModified,
								  up.LastModifiedBy
							  }).ToListAsync();

			// Counts the filtered rows in memory; this is the total the pager works from.
			int TotalRegistros = list.Count();

			var paginacion = new Pager(TotalRegistros, Page, Records);

			// The offset comes from Pager's current page and page size. For example, page 3 of
			// size 12 skips 24 rows and returns rows 25 to 36.
			int Saltar = (paginacion.PaginaActual - 1) * paginacion.TamañoPagina;

			var Pagina = list.Skip(Saltar).Take(paginacion.TamañoPagina);

			// Return the JSON result

			PagedList<dynamic> result = PagedList<dynamic>.getList(Pagina, list, Page, Records);

			return Ok(result);
		}
        #endregion

        #region Advanced Search
		[HttpPost("Search")]
		public async Task<IActionResult> Search(UserSearchDTO userSearchDto)
		{
			// Builds one filter expression from the DTO so it can be applied to SGPersona inside
			// the database query.
			Expression<Func<SGPersona, bool>> buildSearchFunction(UserSearchDTO searchValues)
			{
				// Starts from a false default. LinqKit replaces that start value with the first
				// And, and later Ands narrow it further. If no field is set, the predicate stays
				// false and the search returns no rows.
				var search = PredicateBuilder.New<SGPersona>(false);

				if (!String.IsNullOrEmpty(searchValues.Nombre))
				{
					// Both sides are upper-cased, so the match is a case-insensitive substring.
					// The null check keeps rows with an empty column from throwing during
					// in-memory evaluation.
					search = search.And(e => e.Nombre != null && e.Nombre.ToUpper().Contains(searchValues.Nombre.ToUpper()));
				}

				if (!String.IsNullOrEmpty(searchValues.ApellidoPaterno))
				{
					search = search.And(e => e.ApellidoPaterno != null && e.ApellidoPaterno.ToUpper().Contains(searchValues.ApellidoPaterno.ToUpper()));
				}

				if (!String.IsNullOrEmpty(searchValues.ApellidoMaterno))
				{
					search = search.And(e => e.ApellidoMaterno != null && e.ApellidoMaterno.ToUpper().Contains(searchValues.ApellidoMaterno.ToUpper()));
				}

				if (!String.IsNullOrEmpty(searchValues.FechaNacimiento))
				{
					// Dates are matched as text: the search string must appear in the column's
					// string form, so partial input can match.
					search = search.And(e => e.FechaNacimiento.ToString() != null && e.FechaNacimiento.ToString().Contains(searchValues.FechaNacimiento.ToString()));
				}

				// Numeric ids of zero or less mean "any" and add no condition.
				if (searchValues.IdSexo > 0)
				{
					search = search.And(e => e.IdSexo == searchValues.IdSexo);
				}

				if (!String.IsNullOrEmpty(searchValues.RFC))
				{
					search = search.And(e => e.RFC != null && e.RFC.ToUpper().Contains(searchValues.RFC.ToUpper()));
				}

				if (!String.IsNullOrEmpty(searchValues.CURP))
				{
					search = search.And(e => e.CURP != null && e.CURP.ToUpper().Contains(searchValues.CURP.ToUpper()));
				}

				if (searchValues.IdEstadoCivil > 0)
				{
					search = search.And(e => e.IdEstadoCivil == searchValues.IdEstadoCivil);
				}

				if (searchValues.IdEscolaridad > 0)
				{
					search = search.And(e => e.IdEscolaridad == searchValues.IdEscolaridad);
				}

				if (searchValues.IdGradoEscolaridad > 0)
				{
					search = search.And(e => e.IdGradoEscolaridad == searchValues.IdGradoEscolaridad);
				}

				if (!String.IsNullOrEmpty(searchValues.HistoriaAcademica))
				{
					search = search.And(e => e.HistoriaAcademica != null && e.HistoriaAcademica.ToUpper().Contains(searchValues.HistoriaAcademica.ToUpper()));
				}

				if (!String.IsNullOrEmpty(searchValues.OrigenFormacion))
				{
					search = search.And(e => e.OrigenFormacion != null && e.OrigenFormacion.ToUpper().Contains(searchValues.OrigenFormacion.ToUpper()));
				}

				if (searchValues.IdPais > 0)
				{
					search = search.And(e => e.IdPais == searchValues.IdPais);
				}

				if (searchValues.IdEntidadFederativa > 0)
				{
					search = search.And(e => e.IdEntidadFederativa == searchValues.IdEntidadFederativa);
				}

				// Only null skips this filter; false still restricts the results to incomplete
				// records.
				if (searchValues.FichaCompleta != null)
				{
					search = search.And(e => e.FichaCompleta == searchValues.FichaCompleta);
				}

				if (!String.IsNullOrEmpty(searchValues.CP))
				{
					search = search.And(e => e.CP != null && e.CP.ToUpper().Contains(searchValues.CP.ToUpper()));
				}

				if (!String.IsNullOrEmpty(searchValues.Created))
				{
					search = search.And(e => e.Created.ToString() != null && e.Created.ToString().Contains(searchValues.Created.ToString()));
				}

				if (!String.IsNullOrEmpty(searchValues.CreatedBy))
				{
					search = search.And(e => e.CreatedBy != null && e.CreatedBy.ToUpper().Contains(searchValues.CreatedBy.ToUpper()));
				}

				if (!String.IsNullOrEmpty(searchValues.LastModified))
				{
					search = search.And(e => e.LastModified.ToString() != null && e.LastModified.ToString().Contains(searchValues.LastModified.ToString()));
				}

				if (!String.IsNullOrEmpty(searchValues.LastModifiedBy))
				{
					search = search.And(e => e.LastModifiedBy != null && e.LastModifiedBy.ToUpper().Contains(searchValues.LastModifiedBy.ToUpper()));
				}

				return search;
			};


			// Evaluated once and passed to Where, so the database filters SGPersona before the
			// join.
			var search = buildSearchFunction(userSearchDto);

			var list = await (from users in _context.Users
							  join up in _context.SGPersona.Where(search)
							  on users.Id equals up.AppUserId
							  orderby users.Id descending
							  select new
							  {
								  users.Id,
								  users.Email,
								  users.UserName,
								  users.DisplayName,
								  up.Nombre,
								  up.ApellidoPaterno,
								  up.ApellidoMaterno,
								  up.FechaNacimiento,
								  up.IdSexo,
								  up.RFC,
								  up.CURP,
								  up.IdEstadoCivil,
								  up.IdEscolaridad,
								  up.IdGradoEscolaridad,
								  up.HistoriaAcademica,
								  up.OrigenFormacion,
								  up.IdPais,
								  up.IdEntidadFederativa,
								  up.FichaCompleta,
								  up.CP,
								  up.Created,
								  up.CreatedBy,
								  up.LastModified,
								  up.LastModifiedBy
							  }).ToListAsync();

            int TotalRegistros = list.Count();

			// Page and Records come from the request body here instead of the route.
			var paginacion = new Pager(TotalRegistros, userSearchDto.Page, userSearchDto.Records);

			int Saltar = (paginacion.PaginaActual - 1) * paginacion.TamañoPagina;

			var Pagina = list.Skip(Saltar).Take(paginacion.TamañoPagina);

			// Return the JSON result

			PagedList<dynamic> result = PagedList<dynamic>.getList(Pagina, list, userSearchDto.Page, userSearchDto.Records);

			return Ok(result);
		}
		#endregion


		#region Delete user
		/// <summary>
		/// AppUserId binds from the query string because it is a simple type. Every branch answers
		/// HTTP 200 with a JSON string whose codigo field carries the real outcome.
		/// </summary>
		[HttpDelete]
		public async Task<IActionResult> Delete(string AppUserId)
		{
			AppUser User = await _context.Users
				.Where(a => a.Id == AppUserId)
				.SingleOrDefaultAsync();
			if (User == null)
			{
				return Ok(JsonSerializer.Serialize(new { codigo = 404, mensaje = "El usuario solicitado no existe" }));
			}

			//Verificando que no posea cursos

			List<Domain.CATInscripciones> verifyCourses = await _context.CATInscripciones.Where(a => a.AppUserId == AppUserId).ToListAsync();

			// A user with any enrollment is left untouched, and nothing is deleted.
			if (verifyCourses != null && verifyCourses.Count > 0)
			{
				return Ok(JsonSerializer.Serialize(new { codigo = 403, mensaje = "El usuario posee cursos asignados, por favor elimine primero los cursos que tiene asignados" }));
			}

			//Transaction: photo files are deleted only once it commits
			List<string> archivos = new List<string>();
			// Profile, photo and user deletions share this transaction, so a failure rolls all of
			// them back together.
			using (var transaction = _context.Database.BeginTransaction())
			{
				//Deleting profile
				Domain.SGPersona Profile = await _context.SGPersona
				.Where(w => w.AppUserId == User.Id)
				.FirstOrDefaultAsync();

				// Photos are looked up only when a profile exists. A user without a profile goes
				// straight to DeleteAsync.
				if (Profile != null)
				{

					//Verificando y removiendo Fotos
					List<Domain.Foto> fotosUser = await _context.Fotos.Where(f => f.AppUserId == User.Id).ToListAsync();

					if (fotosUser.Any()){
						string fisicalPath = Path.Combine(_phisicalPath, "AppUserImages", User.Id);

						foreach (var foto in fotosUser)
						{

							// The file name is taken as the last segment of the stored URL, for
							// example "a/b/p1.jpg" gives "p1.jpg".
							string[] NameImg = foto.Url.Split('/');
							
							// Only files that exist are queued. They are deleted after the commit,
							// so a rollback leaves them in place.
							if (System.IO.File.Exists(fisicalPath + "/" + NameImg[NameImg.Length - 1]))
							{
								//File Exist: deleted after the commit
								archivos.Add(fisicalPath + "/" + NameImg[NameImg.Length - 1]);
							}

							//remove de db
							_context.Fotos.RemoveRange(foto);
						}
					}

					//remove
					_context.SGPersona.Remove(Profile);
				}

				//Deleting user
				var borrado = await _userManager.DeleteAsync(User);

				//Commit
				try
				{
					// Identity errors are joined into the exception message, which then appears in
					// the codigo 503 reply after rollback.
					if (!borrado.Succeeded) throw new Exception(String.Join(" ", borrado.Errors.Select(e => e.Description)));
					await _context.SaveChangesAsync();
					await transaction.CommitAsync();
					// Files are removed only after the transaction commits.
					archivos.ForEach(System.IO.File.Delete);
					return Ok(JsonSerializer.Serialize(new { codigo = 200, mensaje = "Se ha eliminado de la base de datos el usuario solicitado" }));
				}
				catch (Exception ex)
				{
					// The transaction is rolled back; queued files are untouched because they have
					// not been deleted yet.
					await transaction.RollbackAsync();
					return Ok(JsonSerializer.Serialize(new { codigo = 503, mensaje = "Ha ocurrido un error en la base de datos al intentar eliminar el usuario seleccionado, por favor inténtelo de manera manual. La base de datos indica lo siguiente: " + ex.Message }));
				}
			}
		}
		#endregion


		#region Profile User
		/// <summary>
		/// The route value named User hides ControllerBase.User inside this method. It is compared
		/// directly to AppUserId.
		/// </summary>
		[HttpGet("me/{User}")]
		public async Task<IActionResult> GetAccount(string User)
		{
			//Lista de Cursos
			var list = await (from u in _context.CATInscripciones
							  where u.AppUserId == User
							  join crs in _context.CATCursos
							  on u.CATEdiciones.CATCursosId equals crs.Id
							  select new
							  {
								  // Each entry holds the full enrollment, the course name reached
								  // through CATEdiciones, and the CCTMovimiento rows with the
								  // matching id.
								  u,
								  Nombre = crs.Nombre,
								  _CCT = _context.CCTMovimiento.Where(a => a.CCTMovimientoId == u.CCTMovimientoId).ToList()
							  }).ToListAsync();

			// Wrapped so the JSON body reads { courses: [...] }.
			var RpPerfil = new
			{
				courses = list.ToList()
			};

			return Ok(RpPerfil);
		}
		#endregion

		#region Refresh Token
		[AllowAnonymous]
		[HttpPost("refresh")]
		public async Task<ActionResult<UserDto>> RefreshToken([FromBody] RefreshTokenRequest request)
		{
			// The user is found through any token they own. RefreshTokens is included so the
			// matching token's state can be checked below.
			var user = await _userManager.Users
				.Include(r => r.RefreshTokens)
				.Include(p => p.Fotos)
				.FirstOrDefaultAsync(x => x.RefreshTokens.Any(t => t.Token == request.RefreshToken));


			if (user == null)
				return Unauthorized();

			// SingleOrDefault throws if this user holds two rows with the same token string.
			var refreshTokenOld = user.RefreshTokens.SingleOrDefault(x => x.Token == request.RefreshToken);


			// The user was matched through this token, so it is found; a token whose IsActive is
			// false gets 401.
			if (refreshTokenOld != null && !refreshTokenOld.IsActive)
			{
				return Unauthorized();
			}

			#region ValidateUserPermisions
			List<string> permissionList = new List<string>();
			List<string> roleIdList = new List<string>();
			var isMaster = false;

			//Obtenemos todos los roles que corresponden a un usuario
			try
			{
				var userRoles = await (from ur in _context.Set<IdentityUserRole<string>>()
									   where ur.UserId == user.Id
									   join r in _context.Roles on ur.RoleId equals r.Id
									   select r)
								.ToListAsync();

				if (userRoles is not null)
				{
					//Creamos una lista de roles   
					foreach (var role in userRoles)
					{
						roleIdList.Add(role.Id);


						if (role.Name.ToLower() == "master")
						{
							isMaster = true;
						}
					}
				}
			}
			catch (Exception)
			{
			}



			if (isMaster)
			{
				permissionList = await _context.RPTPerms.Select(x => x.Nombre).ToListAsync();
			}
			else
			{
				if (roleIdList is not null)
				{
					#region Foreach
					foreach (var role in roleIdList)
					{
						var RpPermissionForRole =
						_context.RPTPermsRoles.Where(x => x.RoleId == role)
						.Where(x => x.Activo == true)
						.Include(x => x.RPTPerms).ToList();

						foreach (var permission in RpPermissionForRole)
						{
							permissionList.Add(permission.RPTPerms.Nombre);
						}
					}
					#endregion
				}
			}

			permissionList = permissionList.Distinct().ToList();
			#endregion

			// The presented token row is not modified here; CreateUserObject adds a new token and
			// returns it.
			return await CreateUserObject(user, permissionList);
		}
		#endregion


        #region Revoke Token
        [AllowAnonymous]
        [HttpPost("revokeToken")]
        public async Task<IActionResult> RevokeToken([FromBody] RefreshTokenRequest request)
        {
            // An empty or missing token gets 400 before any query runs.
            if (string.IsNullOrEmpty(request.RefreshToken))
                return BadRequest("Token requerido");
            
            Console.WriteLine("📞 DEBUG: RevokeToken llamado");
            
            var refreshToken = await _context.RefreshTokens
                .Include(u => u.AppUser)
                .FirstOrDefaultAsync(x => x.Token == request.RefreshToken);
                
            if (refreshToken == null)
            {
                Console.WriteLine("❌ DEBUG: Token no encontrado en BD");
                return BadRequest("Token inválido");
            }
            
            // Revoking an inactive token again returns 200 and changes nothing.
            if (!refreshToken.IsActive)
            {
                Console.WriteLine("⚠️ DEBUG: Token ya estaba inactivo");
                return Ok(); // Ya estaba revocado
            }
            
            // Marcar como revocado
            refreshToken.Revoked = DateTime.UtcNow;
            // Stores the UTC revocation time on the row.
            await _context.SaveChangesAsync();
            
            Console.WriteLine("✅ DEBUG: Token REVOCADO exitosamente en BD");
            
            return Ok();
        }
        #endregion


        /// <summary>
        /// Called by Login, Register, GetCurrentUser and RefreshToken. It adds a new refresh token
        /// row for the user and saves it, then builds the DTO with an access token that embeds the
        /// given permissions. A failed save is logged and rethrown, so the request fails and no DTO
        /// is returned.
        /// </summary>
        private async Task<UserDto> CreateUserObject(AppUser user, List<string> permissions)
			{
				Console.WriteLine($"🔍 DEBUG: Creating user object for: {user.Email}");

				// Generar refresh token
				var refreshToken = _tokenService.GenerateRefreshToken();
				Console.WriteLine("🔑 DEBUG: Generated refresh token");

				// IMPORTANTE: Asignar explícitamente el AppUserId
				refreshToken.AppUserId = user.Id;
				Console.WriteLine($"👤 DEBUG: Assigned AppUserId: {refreshToken.AppUserId}");

				// Agregar al DbSet directamente
				_context.RefreshTokens.Add(refreshToken);
				Console.WriteLine($"📝 DEBUG: Added to DbSet directly");

				// Guardar con debugging
				try
				{
					// Saves before the DTO is built, so the token exists in the database before
					// the client receives it.
					var saved = await _context.SaveChangesAsync();
					Console.WriteLine($"💾 DEBUG: SaveChangesAsync completed. Changes saved: {saved}");
				}
				catch (Exception ex)
				{
					Console.WriteLine($"❌ DEBUG: Error saving: {ex.Message}");
					Console.WriteLine($"❌ DEBUG: Inner exception: {ex.InnerException?.Message}");
					Console.WriteLine($"❌ DEBUG: Stack trace: {ex.StackTrace}");
					throw;
				}

				// Image is the URL of the photo marked IsMain. It is null when Fotos was not
				// loaded or no photo is marked main.
				var dto = new UserDto
				{
					Id = user.Id,
					DisplayName = user.DisplayName,
					Image = user.Fotos?.FirstOrDefault(x => x.IsMain)?.Url,
					Token = _tokenService.CreateTokenWithPermissions(user, permissions),
					UserName = user.UserName,
					Email = user.Email,
					Permissions = permissions,
					RefreshToken = refreshToken.Token
				};

				return dto;
			}


		/// <summary>
		/// Request body shared by the refresh and revokeToken endpoints.
		/// </summary>
		public class RefreshTokenRequest
		{
			public string RefreshToken { get; set; }
		}

        #endregion
    }
}
