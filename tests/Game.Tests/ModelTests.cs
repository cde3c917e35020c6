/*
 * Tests the model loader against the in-process server. A loaded stem yields a unit placeholder
 * box, texture names come back unescaped, and a stem whose download failed stays failed without
 * another request.
 */
using System;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    public class ModelTests
    {
        // A fresh stem each time: Models caches every load for the whole process.
        static string Stem() => "ships/t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void FillBuildsThePlaceholderBox()
        {
            // Reset points Api.Server at the test server and clears the scene, so Fill has
            // somewhere to load from.
            Reset();
            var holder = new GameObject("Holder").transform;
            Assert.True(Await(Models.Fill(holder, Stem())));

            var node = holder.Find("Placeholder");
            Assert.NotNull(node);
            Assert.Equal(new Vector3(0, 0.5f, 0), node.localPosition);
            var mesh = node.GetComponent<MeshFilter>().sharedMesh;
            // 24 vertices is a cube with four corners on each of its six faces.
            Assert.Equal(24, mesh.vertices.Length);
            // A size of one with the node raised by 0.5 puts the box's base at the holder's
            // origin.
            Assert.Equal(Vector3.one, Models.LocalBoundsOf(node).size);
        }

        [Fact]
        public void TextureNameComesBackUnescaped()
        {
            var d = Await(new ModelTextures.Provider().Request(new Uri("https://tekstury.kto/stal ciemna_łódź")));
            Assert.Equal("stal ciemna_łódź", d.Text);
        }

        [Fact]
        public void FailedDownloadIsNotRetried()
        {
            Reset();
            // A port nothing listens on: the connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var stem = Stem();
            Api.Server = "http://127.0.0.1:" + port;
            var holder = new GameObject("Holder").transform;
            Assert.False(Await(Models.Fill(holder, stem)));

            // The server is back: a new stem loads, the failed one stays failed without a new request.
            Api.Server = Url;
            // A fresh stem loads, so the false below comes from the remembered failure and not
            // from the server.
            Assert.True(Await(Models.Fill(new GameObject("Other").transform, Stem())));
            var again = Models.Fill(holder, stem);
            // Completing at once shows no request was made.
            Assert.True(again.IsCompleted);
            Assert.False(again.Result);
            Assert.Equal(0, holder.childCount);
        }
    }
}
