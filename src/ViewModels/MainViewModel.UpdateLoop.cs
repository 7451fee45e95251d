/*
 * Checks for an app update right away and again after every hourly timer tick, stopping once the
 * token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Behaviors;
using ElneRo.Views;

namespace ElneRo.ViewModels
{
    public partial class MainViewModel : ObservableObject, IRoomVm
    {
        async Task RunAutoUpdateLoopAsync(CancellationToken ct)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            try
            {
                // The do-while runs the first check before any wait; cancelling ct makes the wait
                // throw, and the empty catch ends the loop quietly.
                do
                    await CheckForUpdateAsync();
                while (await timer.WaitForNextTickAsync(ct));
            }
            catch (OperationCanceledException) { }
        }
    }
}
