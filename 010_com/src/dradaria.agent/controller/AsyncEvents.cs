namespace dradaria.agent.controller
{
	/// <summary>
	/// Lets workers report finished work back to the pool.
	/// </summary>
	public interface INThreadPool
	{
		/**
		  * Called by a worker thread after completing its work. 
		  * Allows the thread pool the opportunity to manage its thread.
		  * @param worker the thread sending the notification.
		  */
		void workCompleteNotification(NWorkerThread worker);
	}
} // end package
