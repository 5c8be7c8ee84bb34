/*
 * Downloads an update package with an HTTP GET into a temporary file in TargetDir, then verifies
 * and extracts it on a thread-pool thread. Start builds the temporary path and starts the request.
 * The response handler copies the body to disk in 8 KB chunks and hands the still-open FileStream
 * to HandleReceivedPatchFile. That worker rewinds the stream, checks the hash and the signature
 * against PackSigningKey, rewinds again and unpacks into TargetDir/unpack. In every case it then
 * closes the stream and tries to delete the temporary file; the patchFile path is the state Start,
 * the handler and the worker share.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using Cobalt.Base;
using Cobalt.Net;
using Cobalt.Data;

namespace PopBugs
{
	public class OtaUpdater
	{	
		public const int PatchMagic = 0x43415243;
		public const int PatchVersion = 1;
			
		private string patchFile;
		private Cobalt.Net.WebRequest rq;

		public Uri UpdateUri { get; private set; }
		public string TargetDir { get; private set; }
		public string CurrentVersion { get; set; }
		/// <summary>
		/// Must be set before the download finishes; while it is null, VerifyPatchData rejects
		/// every package.
		/// </summary>
		public Cobalt.Data.SigningKey PackSigningKey { get; set; }

		public OtaUpdater( Uri updateUri, string targetDir )
		{
			this.UpdateUri = updateUri;
			this.TargetDir = targetDir;
		}

		public void Start()
		{
			// 一時ファイルをTargetDirに保存
			patchFile = Path.Combine( TargetDir, "up.p" );
			// アップデートファイルへの接続
			rq = Cobalt.Net.WebRequest.CreateGetRequest( UpdateUri, UpdatePackResponseHandler );
			// patchFile is assigned before the request starts because the response handler and the
			// worker's cleanup both read it.
			rq.Start();
		}

		private object UpdatePackResponseHandler( Cobalt.Net.WebRequest rq, System.Net.WebResponse resp )
		{
			// アップデートファイルを保存
			FileStream packStream = File.Create( patchFile );
			try {
				long resultLength = 0;
				using( var inStream = resp.GetResponseStream() ) {
					byte[] buf = new byte[8 * 1024];
					for( ;; ) {
						int rd = inStream.Read( buf, 0, buf.Length );
						if( rd == 0 ) {
							break;
						}
						packStream.Write( buf, 0, rd );
						resultLength += rd;
					}
				}
				// Makes the file end exactly at the last received byte, so the file length equals
				// the byte count copied from the response.
				if( packStream.Length > resultLength ) {
					// ストリームの長さを調整する。
					packStream.SetLength( resultLength );
				}
			} catch {
				// On a copy failure the half-written file is closed before rethrowing; on success
				// the stream stays open because the worker takes it over and closes it.
				packStream.Close();
				throw;
			}
			// 別スレッドでアップデートファイルの検証開始
			ThreadPool.QueueUserWorkItem( HandleReceivedPatchFile, packStream );
			return null;
		}
		
		/// <summary>
		/// 別スレッドで、アップデートファイルを処理
		/// </summary>
		/// <param name="patchStream_">アップデートファイルのFileStream</param>
		private void HandleReceivedPatchFile( object patchStream_ )
		{
			// Both verification and unpacking read the package from the start, so the position is
			// reset before each pass, and any failing step stops the rest.
			FileStream patchStream = (FileStream)patchStream_;
			try {
				// アップデートファイルのチェックに失敗した場合
				if( !RewindStream( patchStream ) || !VerifyPatchData( patchStream ) ) {
					return;
				}
				// 展開処理
				if( !RewindStream( patchStream ) || !UnpackPatchData( patchStream ) ) {
					return;
				}
			} finally {
				// Runs whether a step fails or everything succeeds; a failed delete is swallowed
				// so cleanup never throws out of the worker.
				patchStream.Close();
				try {
					File.Delete( patchFile );
				} catch {
				}
			}
		}

		/// <summary>
		/// Returns false instead of throwing when the position cannot be set, for example on a
		/// closed or non-seekable stream.
		/// </summary>
		private bool RewindStream( Stream stream )
		{
			// ストリームの現在位置を先頭に戻す
			try {
				stream.Position = 0;
			} catch {
				return false;
			}
			return true;
		}

		/// <summary>
		/// アップデートファイルの分析
		/// </summary>
		private bool VerifyPatchData( Stream patchStream )
		{
			// ハッシュ値を作る
			Sha1Hash packHash = new Sha1Hash();
			// Checks run in order: hash, key configured, signer's public key equals
			// PackSigningKey, then the signature verifies the computed hash. The signature is read
			// from the same stream without rewinding after the hash check.
			try {
				if( !PatchFile.IsHashValid( patchStream, out packHash ) ) {
					// ハッシュ値の確認が出来なかった場合
					patchStream.Close();
					File.Delete( patchFile );
					return false;
				}
				if( PackSigningKey == null ) {
					return false;
				}
				// 配信元特定の為の「電子署名」
				Signature sig = Signature.Load( patchStream );
				if( !sig.SigningKey.PublicKeyEquals( PackSigningKey ) ) {
					// 配信元が本物と異なる
					return false;
				}
				if( !sig.VerifyHash( packHash ) ) {
					return false;
				}
			} catch {
				// Any exception, such as from loading the signature, counts as a failed
				// verification.
				return false;
			}
			return true;
		}

		/// <summary>
		/// アップデートファイルの展開
		/// </summary>
		private bool UnpackPatchData( Stream patchStream )
		{	
			// 解凍用ディレクトリ
			String unpackDir = Path.Combine( TargetDir, "unpack" );
			// Clears the previous unpack directory first; a missing directory is fine, while any
			// other error aborts before unpacking.
			try {
				try {
					FileSystem.DeleteDirectory( unpackDir, true );
				} catch( DirectoryNotFoundException ) {
				}
				FileSystem.CreateDirectory( unpackDir );
			} catch( Exception ) {
				return false;
			}
			// Extraction goes into the freshly emptied directory; any exception reports failure
			// instead of propagating.
			try {
				// 解凍
				PatchFile.Unpack( patchStream, unpackDir );
			} catch( Exception ) {
				return false;
			}
			return true;
		}
	}
}
