/*
 * Drives the inscription endpoints end to end over HTTP and checks the results in the API
 * responses, straight in the database, and in a Moodle instance reached through its REST endpoint.
 * Helpers seed rows through Save, which runs inside the factory's database scope, and build a
 * default edition whose fee plan carries a 500 charge, so the account balances the tests expect
 * trace back to that plan. Students get a person row with a random DPI, and the same DPI is their
 * Moodle username, so enrolment and grade lookups go through it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Controllers.Base;
using Application.DTOs;
using Application.Enum;
using Application.Inscriptions;
using ClosedXML.Excel;
using Domain;

namespace API.Tests;
public class InscriptionTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so StartMoodle runs once per test, and
    /// every Db and Moodle helper below uses the factory it returns.
    /// </summary>
    private readonly ApiFactory _api = api.StartMoodle();

    /// <summary>
    /// Adds and saves the entity in one context and returns the same object, so callers can read
    /// keys the database filled in, as Inscription does with Id.
    /// </summary>
    private T Save<T>(T x) => _api.Db(db => { db.Add(x); db.SaveChanges(); return x; });

    /// <summary>
    /// Builds an active edition open for inscription from yesterday until now, with a limit of 9
    /// places and a Guid-based course name so course names differ between calls; set can adjust it
    /// before it is saved.
    /// </summary>
    private CATEdiciones Edition(Action<CATEdiciones> set = null)
    {
        var e = new CATEdiciones { Nombre = "E1", is_active = true, Year = DateTime.Now.Year, CodigoCuenta = "A1", LimiteCupo = 9, FechaDeInicioInscripcion = DateTime.Now.AddDays(-1), FechaDeFinalizacionInscripcion = DateTime.Now, CATCursos = new CATCursos { CodigoCurso = "1701", Nombre = "C" + Guid.NewGuid() } };
        set?.Invoke(e);
        // The edition is saved through a fee plan that references it, so both rows go in together;
        // the plan's amount of 500 is the fee the account assertions expect.
        return Save(new CCTPlanCuotas { CATEdiciones = e, CodigoTipoTransaccion = 1, Monto = 500 }).CATEdiciones;
    }

    /// <summary>
    /// Signs up a user and gives them a person row with a random DPI below 2^40; with inMoodle the
    /// Moodle user is created beforehand with that DPI as username, and tests that skip it rely on
    /// the inscription to create one.
    /// </summary>
    private async Task<(HttpClient C, UserDto U, string Dpi)> Student(bool inMoodle = false)
    {
        var (c, u) = await _api.SignUp();
        var dpi = Save(new SGPersona { AppUserId = u.Id, DPI = Random.Shared.NextInt64(1L << 40).ToString() }).DPI;
        if (inMoodle) await Moodle($"core_user_create_users&users[0][username]={dpi}&users[0][password]=x");
        return (c, u, dpi);
    }

    /// <summary>
    /// Inserts an inscription straight into the database, bypassing the API and Moodle; the
    /// delegation is fixed at 2, which a report filter later matches.
    /// </summary>
    private int Inscription(string userId, CATEdiciones e, int estado = 1) =>
        Save(new CATInscripciones { AppUserId = userId, CATEdicionesId = e.Id, Estado = estado, FechaCreacion = DateTime.Now, CATDelegacionesId = 2 }).Id;

    /// <summary>
    /// Posts an inscription, or a pre-inscription when solicitud is preinscripcion, and returns the
    /// raw response text whatever the status, because the assertions check the message.
    /// </summary>
    private static async Task<string> Inscribe(HttpClient c, string userId, CATEdiciones e, string solicitud = "inscripcion", string code = null) =>
        await (await c.PostAsJsonAsync("api/Inscriptions", new InscriptionsDto { AppUserId = userId, CodigoCursoId = e.CATCursosId, Solicitud = solicitud, CodigoInstitucional = code })).Content.ReadAsStringAsync();

    /// <summary>
    /// Each call opens a new HttpClient, sends the query as the wsfunction plus its arguments, and
    /// returns the parsed JSON root.
    /// </summary>
    private async Task<JsonElement> Moodle(string query) =>
        JsonDocument.Parse(await new HttpClient().GetStringAsync($"{_api.MoodleUrl}/webservice/rest/server.php?wstoken=devtoken&wsfunction={query}")).RootElement;

    /// <summary>
    /// Takes the first user matched by username, so indexing throws if the DPI has no Moodle user.
    /// </summary>
    private async Task<JsonElement> MoodleUser(string dpi) => (await Moodle("core_user_get_users_by_field&field=username&values[0]=" + dpi))[0];

    /// <summary>
    /// True when the user's Moodle course list holds a course whose id equals the edition id; the
    /// tests treat the edition id as the Moodle course id.
    /// </summary>
    private async Task<bool> Enrolled(string dpi, int edition) =>
        (await Moodle("core_enrol_get_users_courses&userid=" + (await MoodleUser(dpi)).GetProperty("id"))).EnumerateArray().Any(x => x.GetProperty("id").GetInt32() == edition);

    /// <summary>
    /// Reads the student's account as initial and current balance; Single fails the test if the
    /// inscription opened none or more than one.
    /// </summary>
    private (decimal, decimal) Account(string userId) => _api.Db(db => db.CCTCuenta.AsEnumerable().Where(x => x.IdCliente == userId).Select(x => (x.SaldoInicial, x.SaldoActual)).Single());

    [Fact]
    public async Task Inscription_opens_account_enrols_mails_marks_certification_and_refuses_twice()
    {
        var e = Edition();
        var (c, u, dpi) = await Student();
        // An approved certification request for the course is seeded before the inscription; it is
        // what the check for the value cc among the Moodle custom fields below looks for.
        Save(new CATCertificacionSolicitudes { AppUserId = u.Id, CATCursosId = e.CATCursosId, Estado = CertificacionSolicitudEstado.Aprobada });
        Assert.Equal("Registro creado exitosamente", await Inscribe(c, u.Id, e));
        Assert.Equal((500m, 500m), Account(u.Id));
        // The product is 1 only when there is exactly one movement and the edition's current count
        // is 1, since a count can't be negative.
        Assert.Equal(1, _api.Db(db => db.CCTMovimiento.Count(x => x.IdCliente == u.Id) * db.CATEdiciones.Find(e.Id).CupoActual));
        Assert.True(await Enrolled(dpi, e.Id));
        Assert.Contains((await MoodleUser(dpi)).GetProperty("customfields").EnumerateArray(), f => f.GetProperty("value").GetString() == "cc");
        Assert.Contains(_api.Mail.Sent, m => m.To == u.Email && m.Body.Contains(e.CATCursos.Nombre));
        Assert.Contains("ya se encuentra asignado", await Inscribe(c, u.Id, e));
    }

    [Fact]
    public async Task Inscription_rules()
    {
        var (c, u, dpi) = await Student();
        // Each rule is tried on its own edition: one that is inactive, one that is full because
        // its current count of 10 exceeds the limit of 9, and one whose window starts tomorrow.
        Assert.Contains("no cuenta con ediciones", await Inscribe(c, u.Id, Edition(e => e.is_active = false)));
        Assert.Contains("no cuenta con cupo", await Inscribe(c, u.Id, Edition(e => e.CupoActual = 10)));
        Assert.Contains("fuera del rango", await Inscribe(c, u.Id, Edition(e => e.FechaDeInicioInscripcion = DateTime.Now.AddDays(1))));
        // The prerequisite names account code B1; the diploma row saved below with the student's
        // DPI and that code lets later attempts pass the prerequisite check and reach the Moodle
        // step.
        var pre = Edition(e => e.Prerequisitos.Add(new CATPrerequisitos { PrerequisitoCodigoCuenta = "B1", NombrePrerequisito = "Basico" }));
        Assert.Contains("prerequisito: Basico", await Inscribe(c, u.Id, pre));
        Save(new Diplomas_back { Dpi = dpi, Codigo = "B1" });
        // The token is shared static state, so the finally block restores the same token the
        // Moodle helper sends, keeping later tests working.
        Application.Settings.AppSettings.Current.TokenMoodle = "";
        try
        {
            Assert.Contains("configuracion de Moodle", await Inscribe(c, u.Id, pre));
            Application.Settings.AppSettings.Current.TokenMoodle = "mal";
            Assert.Contains("fallo la matriculacion en Moodle o el envio del correo: Invalid token", await Inscribe(c, u.Id, pre));
        }
        finally { Application.Settings.AppSettings.Current.TokenMoodle = "devtoken"; }
    }

    [Fact]
    public async Task Preinscription_approval_and_refusal()
    {
        // Two students pre-inscribe into the same edition; ordering by Id makes ids[0] the first
        // student's row.
        var e = Edition(e => e.PreInscripcion = true);
        var (c, u, dpi) = await Student();
        await Inscribe(c, u.Id, e, "preinscripcion");
        await Inscribe(c, (await Student()).U.Id, e, "preinscripcion");
        var ids = _api.Db(db => db.CATInscripciones.Where(x => x.CATEdicionesId == e.Id).OrderBy(x => x.Id).Select(x => x.Id).ToList());
        // Both approvals and the refusal go through the first student's client.
        Task<HttpResponseMessage> Approve(int id, int estado) => c.PostAsJsonAsync("api/Inscriptions/ApprovePreInscription", new { InscriptionId = id, Estado = estado });

        Assert.Equal("Preinscripcion aprobada", await (await Approve(ids[0], 1)).Content.ReadAsStringAsync());
        Assert.Equal((500m, 500m), Account(u.Id));
        Assert.True(await Enrolled(dpi, e.Id));
        // Approving a pre-inscription that is already approved must fail with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Approve(ids[0], 1)).StatusCode);
        await Approve(ids[1], -1);
        // Only the approved row counts toward the edition's current count, so the count ends at 1
        // while the refused row keeps state -1.
        Assert.Equal((1, -1, 1), _api.Db(db => (db.CATInscripciones.Find(ids[0]).Estado, db.CATInscripciones.Find(ids[1]).Estado, db.CATEdiciones.Find(e.Id).CupoActual)));
    }

    [Fact]
    public async Task Agreement_code_and_exoneration_set_the_fee()
    {
        var e = Edition();
        // The agreement ties code K1 to this edition with 4 participants, an amount of 1000 and a
        // discount of 20; the entity key is built from the edition id, so each edition gets its
        // own.
        var k1 = Save(new CATConvenios { CATEdicionesId = e.Id, CodigoInstitucional = "K1", SGTEntidad = new SGTEntidad { IdEntidad = "M" + e.Id, Entidad = "Muni" }, Participantes = 4, Monto = 1000, Descuento = 20 });
        var (c, u, _) = await Student(true);
        Assert.Contains("incorrecto", await Inscribe(c, u.Id, e, code: "NO"));
        // An existing code whose agreement is not yet approved is refused as still under analysis;
        // approving it through the ChangeStatus form post lets the same code go through.
        Assert.Contains("fase de análisis", await Inscribe(c, u.Id, e, code: "K1"));
        var aprobar = new Dictionary<string, string> { ["Id"] = $"{k1.Id}", ["Estado"] = $"{(int)EstadoConvenio.Aprobacion}" };
        (await c.PostAsync("api/CATConvenios/ChangeStatus", new FormUrlEncodedContent(aprobar))).EnsureSuccessStatusCode();
        Assert.Equal("Registro creado exitosamente", await Inscribe(c, u.Id, e, code: "K1"));
        // With the approved agreement the account opens at 200 with a current balance of 0, unlike
        // the 500 default fee.
        Assert.Equal((200m, 0m), Account(u.Id));

        var (_, v, _) = await Student(true);
        // The exoneration covers the transactions listed in t and is approved at 20 percent, so
        // the expected 400 is the 500 fee less 20 percent; v's inscription is posted through u's
        // client.
        var t = Save(new CCTExoneracionesTransXCursos { Transacciones = "PAGO DE INSCRIPCION;MENSUALIDAD" });
        Save(new CCTExoneraciones { UserAlumnoId = v.Id, CATEdicionesId = e.Id, Estado = Estado.Exoneracion_Aprobada, porcentaje_de_solicitud = 20, Transacciones = t.Id });
        Assert.Equal("Registro creado exitosamente", await Inscribe(c, v.Id, e));
        Assert.Equal((400m, 400m), Account(v.Id));
    }

    [Fact]
    public async Task Enrollment_list_export_my_courses_and_the_report()
    {
        var e = Edition();
        var (c, u, dpi) = await Student();
        // One active inscription and one refused (-1) inscription go straight into the database.
        Inscription(u.Id, e);
        Inscription((await Student()).U.Id, e, -1);
        // Page 2 with size 1 returns one item and a total of 2, which shows the list counts the
        // refused row too.
        var page = await c.GetFromJsonAsync<PagedList<EnrollmentDto>>($"api/Inscriptions/ListEnrollments?courseId={e.CATCursosId}&page=2&size=1");
        Assert.Equal((1, 2), (page.Items.Count, page.TotalRegistros));
        // The export filters by DPI and a lower-cased course name, so two used rows means a header
        // plus the one matching student, whose DPI is in the first cell of row 2.
        var xlsx = await c.PostAsJsonAsync("api/Inscriptions/ExportEnrollments", new { DPI = dpi, CourseName = e.CATCursos.Nombre.ToLower(), EndDate = DateTime.Today });
        var sheet = new XLWorkbook(await xlsx.Content.ReadAsStreamAsync()).Worksheet(1);
        Assert.Equal((dpi, 2), (sheet.Cell(2, 1).GetString(), sheet.RowsUsed().Count()));

        var mine = Assert.Single(await c.GetFromJsonAsync<List<EnrollmentDto>>("api/Inscriptions/CursosAsignadosEstudiante"));
        Assert.Equal((e.CATCursos.Nombre, "E1"), (mine.Curso, mine.Edicion));
        async Task<int> Report(object form) => (await (await c.PostAsJsonAsync("api/InscriptionReport/InscriptionReport", form)).Content.ReadFromJsonAsync<List<EnrollmentDto>>()).Count;
        // The report over the course and today's dates finds both rows; filtering by edition,
        // state 1 and delegation 2 leaves only the active one.
        Assert.Equal(2, await Report(new { e.CATCursosId, FechaInicio = DateTime.Today, FechaFin = DateTime.Today }));
        Assert.Equal(1, await Report(new { CATEdicionesId = e.Id, Estado = 1, CATDelegacionesId = 2 }));
    }

    [Fact]
    public async Task Grades_export_resync_code_change_unenrollment_and_inscribing_again()
    {
        var e = Edition();
        var (c, u, dpi) = await Student(true);
        await Inscribe(c, u.Id, e);
        // ids[0] is the inscription made through the API, and ids[1] is one inserted directly for
        // a second student who has no Moodle user or grade.
        var ids = new[] { _api.Db(db => db.CATInscripciones.Single(x => x.AppUserId == u.Id).Id), Inscription((await Student()).U.Id, e) };
        // Sets a grade of 85.5 in Moodle with the edition id as course id, so ordered by Id the
        // first grade is 85.5 and the second is null.
        await Moodle($"core_grades_update_grades&courseid={e.Id}&grades[0][studentid]={(await MoodleUser(dpi)).GetProperty("id")}&grades[0][grade]=85.5");
        var grades = await (await c.PostAsJsonAsync("api/Inscriptions/GetSelectedGrades", new { InscriptionIds = ids })).Content.ReadFromJsonAsync<List<EnrollmentDto>>();
        Assert.Equal(new double?[] { 85.5, null }, grades.OrderBy(g => g.Id).Select(g => g.Nota));
        var xlsx = await c.PostAsJsonAsync("api/Inscriptions/ExportGrades", new { InscriptionIds = ids });
        // The grade export is expected to hold the DPI in column 1 and the grade in column 6.
        Assert.Contains(new XLWorkbook(await xlsx.Content.ReadAsStreamAsync()).Worksheet(1).RowsUsed(), r => r.Cell(1).GetString() == dpi && r.Cell(6).GetDouble() == 85.5);

        var i = ids[0];
        (await c.PostAsync($"api/Inscriptions/SyncMoodleEnrollment/{i}", null)).EnsureSuccessStatusCode();
        Assert.True(await Enrolled(dpi, e.Id));
        await c.PutAsJsonAsync("api/Inscriptions/UpdateInstitutionalCode", new UpdateInstitutionalCodeDto { InscriptionId = i, InstitutionalCode = "K9", Institution = "Banco" });
        Assert.Equal("K9Banco", _api.Db(db => db.CATInscripciones.Where(x => x.Id == i).Select(x => x.CodigoInstitucional + x.Institucion).Single()));
        (await c.PostAsJsonAsync("api/Inscriptions/UnEnrollment", new InscriptionsDto { AppUserId = u.Id, CodigoCursoId = e.CATCursosId })).EnsureSuccessStatusCode();
        Assert.False(await Enrolled(dpi, e.Id));
        Assert.Equal((false, 0), _api.Db(db => (db.CATInscripciones.Any(x => x.Id == i), db.CATEdiciones.Find(e.Id).CupoActual)));
        // Inscribing again must not charge twice: the account stays at 500 and there is still a
        // single movement.
        Assert.Equal("Registro creado exitosamente", await Inscribe(c, u.Id, e));
        Assert.Equal((500m, 500m), Account(u.Id));
        Assert.Equal(1, _api.Db(db => db.CCTMovimiento.Count(x => x.IdCliente == u.Id)));
        Assert.True(await Enrolled(dpi, e.Id));
    }
}
