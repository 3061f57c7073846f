namespace Application.Enum
{
    /// <summary>State of an agreement; only Aprobacion admits inscriptions.</summary>
    public enum EstadoConvenio
    {
        Analisis = 0,
        Aprobacion = 1,
        Rechazo = 2
    }

    public enum PagoExoneracion
    {
        No = 0,
        Si = 1
    }

    /// <summary>Values are the CCTTiposDeTransaccion codes.</summary>
    public enum TipoTransaccion
    {
        Cargo = 1,
        Pago = 2
    }

    /// <summary>Values are the CCTTiposDeDocumento codes.</summary>
    public enum TipoDocumento
    {
        ElConvenido = 1,
        FichaDeCobro = 2
    }

    /// <summary>State of an exoneration request.</summary>
    public enum Estado
    {
        Exoneracion_Solicitada = 0,
        Exoneracion_Rechazada = 1,
        Exoneracion_Aprobada = 2,
        Exoneracion_Aprobada_Finalizada = 3
    }

    public enum CertificacionSolicitudEstado
    {
        Pendiente = 0,
        Aprobada = 1,
        Rechazada = 2
    }
}
