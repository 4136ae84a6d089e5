import { useEffect, useState } from 'react';

export default function Logout() {
  const [info, setInfo] = useState(null);

  useEffect(() => {
    const logoutId = new URLSearchParams(window.location.search).get('logoutId') || '';
    fetch('/api/authenticate/logout?logoutId=' + encodeURIComponent(logoutId))
      .then((response) => response.json())
      .then(setInfo)
      .catch(() => setInfo({}));
  }, []);

  if (!info) {
    return <p>Signing out...</p>;
  }
  return (
    <div>
      <h1>You are now signed out</h1>
      {info.postLogoutRedirectUri && (
        <p>
          <a href={info.postLogoutRedirectUri}>Back to {info.clientName}</a>
        </p>
      )}
      {info.iframeUrl && <iframe src={info.iframeUrl} title="signout" width="0" height="0" hidden />}
    </div>
  );
}
