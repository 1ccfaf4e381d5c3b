namespace talleRex
{
    /// <summary>
    /// Program.pipeclnt is of this type. No part of the service uses a member of it yet.
    /// </summary>
    public class PipeClnt
    {
    }
}
