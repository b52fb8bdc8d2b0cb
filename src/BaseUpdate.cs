namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// BaseUpdate
    /// </summary>
    public class BaseUpdate
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public BaseUpdate()
        {
        }
    }
}
