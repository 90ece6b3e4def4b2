/*
 * Starts the Hydra SDK with realtime disabled, using the stored auth token and all startup data,
 * passes the response to the base handler, then raises SdkStarted.
 */
using System;
using AgoraGames.Hydra;
using AgoraGames.Hydra.Models;
using UnityEngine;

public class SSCore : Core {

	public event EventHandler<EventArgs> SdkStarted;

	protected override void SdkStartup()
	{
		Client.Instance.RealtimeEnabled = false; //**. As we don't use it

		Client.Instance.Startup(Client.Instance.AuthToken, Client.StartupData.All, 
			(Request aRequest) =>
		{	
			base.HandleStartupResponse(aRequest);

			if (this.SdkStarted != null)
			{
				this.SdkStarted(this, new EventArgs());
			}
		});
    }
}
