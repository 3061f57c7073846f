/*
 * Entities for activities and their attendees, a record of a stored file, and the forms used by
 * the inscription and movement reports.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace Domain
{
    public class Activity
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public DateTime Date { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string City { get; set; }
        public string Venue { get; set; }
        public bool IsCancelled { get; set; }
        /// <summary>
        /// Starts empty, so attendees can be added to a new activity.
        /// </summary>
        public ICollection<ActivityAttendee> Attendees { get; set; } = new List<ActivityAttendee>();
    }

    /// <summary>
    /// The user and activity pair is the key, so a user attends an activity only once; IsHost on
    /// that row is what IsHostRequirementHandler checks.
    /// </summary>
    [PrimaryKey(nameof(AppUserId), nameof(ActivityId))]
    public class ActivityAttendee
    {
        public string AppUserId { get; set; }
        public AppUser AppUser { get; set; }
        public Guid ActivityId { get; set; }
        public Activity Activity { get; set; }
        public bool IsHost { get; set; }
    }

    /// <summary>A stored file of an owner (OwnerId) and content type.</summary>
    public class StorageRecord
    {
        /// <summary>
        /// Id is generated on insert and returned by SaveStorage; Path holds the full disk path
        /// built there.
        /// </summary>
        public int Id { get; set; }
        public int OwnerId { get; set; }
        public string ContentType { get; set; }
        public string FileName { get; set; }
        public string Path { get; set; }
    }

    /// <summary>Form of the inscription report; each given member filters.</summary>
    public class BusquedaInscripcion
    {
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFin { get; set; }
        public int? CATCursosId { get; set; }
        public int? CATEdicionesId { get; set; }
        public int? CATDelegacionesId { get; set; }
        public int? Estado { get; set; }
    }

    /// <summary>Form of the movements report by date range.</summary>
    public class QueryListByDateRange
    {
        /// <summary>
        /// Both members are non-nullable, so an unset end of the range stays DateTime.MinValue.
        /// </summary>
        public DateTime FechaInicio { get; set; }
        public DateTime FechaFin { get; set; }
    }

    /// <summary>Form of the movements report by text.</summary>
    public class QueryDataResultado
    {
        public string ValorBusqueda { get; set; }
    }
}
