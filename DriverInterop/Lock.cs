using System;
using System.Threading;

/// <summary>
/// This class is responsible for scope based locking on CLR objects.
/// </summary>
internal class Lock : IDisposable
{

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			this.SuppressFinalize();
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

    #region -- Constructors --

    public Lock(object obj)
    {
        pObject = obj;
        // The object is stored before entering, so Dispose releases the same object that was
        // locked.
        Monitor.Enter(pObject);
    }

    #endregion

	#region -- Private Methods --
        
    private void SuppressFinalize()
    {
        Monitor.Exit(pObject);
    }//end func

    #endregion

    #region -- Member Variables --

	private object pObject;

    #endregion
}
